/*
 * Bindable CSV row holding its row number and an observable list of cell strings.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterAvalonia.Views;

public partial class CsvRow : ObservableObject
{
    /// <summary>
    /// Plain auto-property: changing it raises no change notification.
    /// </summary>
    public int RowNumber { get; set; }
    public ObservableCollection<string> Cells { get; } = new();
}
