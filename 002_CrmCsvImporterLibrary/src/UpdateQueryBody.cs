/*
 * Request body for an update: data with the object's id, type and attribute values held as JSON
 * elements.
 */
namespace CrmCsvImporterLibrary;

public class UpdateQueryBody
{
    public UpdateQueryData? data { get; set; }
}

public class UpdateQueryData
{
    public string? id { get; set; }
    public string? type { get; set; }
    public Dictionary<string, System.Text.Json.JsonElement>? attributes { get; set; }
}
