/*
 * Pairs one row's values with the column names and its row number.
 */
using System.Collections.Generic;

namespace CrmCsvImporterAvalonia.Views;

public class CsvRowData
{
    public List<string> ColumnNames;
    public List<string> RowValues;
    public int RowNumber;

    public CsvRowData(List<string> columnNames, List<string> rowValues, int rowNumber)
    {
        // Both lists are stored by reference, not copied.
        ColumnNames = columnNames;
        RowValues = rowValues;
        RowNumber = rowNumber;
    }
}
