/*
 * Request body for creating an object: data with a type and attribute values held as JSON
 * elements.
 */
namespace CrmCsvImporterLibrary;

public class CreateQueryBody
{
    public CreateQueryData? data { get; set; }
}

public class CreateQueryData
{
    public string? type { get; set; }
    public Dictionary<string, System.Text.Json.JsonElement>? attributes { get; set; }
}
