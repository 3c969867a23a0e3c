using RestNet.Core;

namespace RestNet.DataObjects;

/// <summary>
/// What a search asks for. SearchManager and UrlHelper read it and write the paging state
/// (Buffer, PageNumber, LastId) back into it while they walk the pages.
/// </summary>
public class CrmSearch
{
    public const int DefaultPageSize = 100;

    public Module Module { get; set; }
    public Module? RootModule { get; set; }
    public int? Id { get; set; }
    public string[]? Fields { get; set; }
    public List<CrmRelation>? CrmRelations { get; set; }
    public bool GetAllData { get; set; }
    public CrmSortOrder? SortOrder { get; set; }
    public int? Limit { get; set; }

    /// <summary>
    /// Page size; zero asks for every record, page by page at the default size.
    /// </summary>
    public int Buffer { get; set; } = DefaultPageSize;
    public int? PageNumber { get; set; }
    public int LastId { get; set; }

    public void DefaultBuffer()
    {
        if (Buffer <= 0)
            Buffer = DefaultPageSize;
    }
}

public class CrmSortOrder
{
    public SearchOrder Order { get; set; }
    public List<string> Field { get; set; } = new();
}
