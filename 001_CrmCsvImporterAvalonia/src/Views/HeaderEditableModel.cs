/*
 * Holds one editable column header name, exposed through a generated change-notifying ColumnName
 * property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CrmCsvImporterAvalonia.Views;

public partial class HeaderEditable : ObservableObject
{
    [ObservableProperty]
    private string columnName = "";
}
