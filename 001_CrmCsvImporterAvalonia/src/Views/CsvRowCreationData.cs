/*
 * Plain container pairing a row number with its cell values; the list is stored by reference, not
 * copied.
 */
using System.Collections.Generic;

namespace CrmCsvImporterAvalonia.Views;

public class CsvRowCreationData
{
    public int RowNumber;
    public List<string> CellValues;

    public CsvRowCreationData(int rowNumber, List<string> cellValues)
    {
        RowNumber = rowNumber;
        CellValues = cellValues;
    }
}
