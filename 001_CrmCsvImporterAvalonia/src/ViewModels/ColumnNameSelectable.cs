/*
 * Keeps each column setting as an observable property generated by the MVVM toolkit, so the view
 * is told whenever one is set to a new value. The relation field list is the only computed member.
 * Setting the module list, the fields-by-module map or the chosen relation module tells the view
 * to read that list again. The list is left out of the JSON written for settings files.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterAvalonia.ViewModels;

/// <summary>
/// One CSV column of the preview table header: the CRM field it is imported into and the options
/// that turn its values into what is saved. Saved in settings files through System.Text.Json.
/// </summary>
public partial class ColumnNameSelectable : ViewModelBase
{
    [ObservableProperty] private string originalNameInCsvFile = "";
    [ObservableProperty] private ObservableCollection<FieldNameDataContainer> possibleFieldNames = [];
    [ObservableProperty] private FieldNameDataContainer? selectedFieldNameDataContainer;
    [ObservableProperty] private bool isAdvancedOpen;
    [ObservableProperty] private bool isUpdateMatchColumn;

    [ObservableProperty] private bool isRegexChecked;
    [ObservableProperty] private string? regexString;
    /// <summary>
    /// The regex choices First, All and None are three separate booleans. Only First starts true,
    /// so a new column begins with the First choice. Nothing in this class clears the other two
    /// when one of them is set.
    /// </summary>
    [ObservableProperty] private bool isRegexFirstChecked = true;
    [ObservableProperty] private bool isRegexAllChecked;
    [ObservableProperty] private bool isRegexNoneChecked;

    [ObservableProperty] private bool isTruncateChecked;

    /// <summary>
    /// A change is raised only when the property itself is assigned a different value. Adding
    /// modules to the existing list does not refresh FieldsOfSelectedRelationModule.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FieldsOfSelectedRelationModule))]
    private List<string> crmModules = [];
    /// <summary>
    /// Changing entries inside the current dictionary does not notify either, because only
    /// assigning a different dictionary does. For example, if SelectedRelationModule is "accounts"
    /// and the map has no "accounts" key, the relation field list is empty.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FieldsOfSelectedRelationModule))]
    private Dictionary<string, List<FieldNameDataContainer>> crmFieldsByModule = [];
    [ObservableProperty] private bool isRelationChecked;
    [ObservableProperty] private bool useCustomRelationFilter;
    [ObservableProperty] private string? relationFilterString;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FieldsOfSelectedRelationModule))]
    private string? selectedRelationModule;
    [ObservableProperty] private FieldNameDataContainer? selectedFieldForModule;
    /// <summary>
    /// The relation choices work like the regex choices above: three separate flags, with First the
    /// only one that starts true.
    /// </summary>
    [ObservableProperty] private bool isRelationFirstChecked = true;
    [ObservableProperty] private bool isRelationAllChecked;
    [ObservableProperty] private bool isRelationNoneChecked;

    /// <summary>
    /// None of the five empty-value flags starts true, so a new column has no empty-value choice
    /// set until one is picked.
    /// </summary>
    [ObservableProperty] private bool isEmptyToEmptyChecked;
    [ObservableProperty] private bool isEmptyToNullChecked;
    [ObservableProperty] private bool isEmptyToCustomStringChecked;
    [ObservableProperty] private bool isEmptyToZeroChecked;
    [ObservableProperty] private bool isEmptyIgnoreChecked;
    [ObservableProperty] private string? emptyReplacementString;

    [ObservableProperty] private bool isSerializationArrayChecked;
    [ObservableProperty] private bool isSerializationObjectChecked;

    /// <summary>
    /// The fields that the relation field list offers: those of the chosen relation module.
    /// </summary>
    [JsonIgnore]
    public List<FieldNameDataContainer> FieldsOfSelectedRelationModule =>
        SelectedRelationModule is not null && CrmFieldsByModule.TryGetValue(SelectedRelationModule, out var fields) ? fields : [];
}
