/*
 * Shapes of a query response: a list of objects with id, type, attribute map and relationships,
 * plus included objects and a next-page link. CrmObjectV2 is a flattened form holding an id, a
 * module, its fields and nested included objects.
 */
using System.Text.Json;

namespace CrmCsvImporterLibrary;

public class CrmObjectV2
{
    public string CrmId;
    public string Module;
    public Dictionary<string, System.Text.Json.JsonElement> Fields;
    /// <summary>
    /// Starts empty rather than null, so callers can add to it without a check.
    /// </summary>
    public List<CrmObjectV2> Included = new();
    public CrmObjectV2(string crmId, string module, Dictionary<string, System.Text.Json.JsonElement> fields)
    {
        CrmId = crmId;
        Module = module;
        Fields = fields;
    }
}

public class QueryResponse
{
     public List<QueryResponseCrmObject>? data { get; set; }
     public List<QueryResponseCrmObject>? included { get; set; }
     public QueryResponseLinks? links { get; set; }
}

public class QueryResponseCrmObject
{
    public string? id { get; set; }
    public string? type { get; set; }
    public Dictionary<string, System.Text.Json.JsonElement>? attributes { get; set; }
    public Dictionary<string, QueryResponseRelationship>? relationships { get; set; }
}

public class QueryResponseRelationship
{
    public System.Text.Json.JsonElement data { get; set; }
}

public class QueryResponseRelationshipData
{
    public string? id { get; set; }
}

public class QueryResponseLinks
{
    public string? next { get; set; }
}
