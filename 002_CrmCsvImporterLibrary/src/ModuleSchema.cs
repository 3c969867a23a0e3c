/*
 * Deserialization shapes for a module's schema. JsonPropertyName attributes map the JSON's
 * lower-case, snake_case and underscore-prefixed keys onto PascalCase properties. ModuleSchema
 * holds only the attribute definitions, keyed by string; the relation, view and permission shapes
 * are separate types that ModuleSchema does not reference.
 */
using System.Text.Json.Serialization;

namespace CrmCsvImporterLibrary;

public sealed class ModuleSchema
{
    [JsonPropertyName("attributes")]
    public Dictionary<string, AttributeDefinition>? Attributes { get; set; }
}
public sealed class AttributeDefinition
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("dataType")]
    public string? DataType { get; set; }

    /// <summary>
    /// Maps the JSON key _type, which is distinct from type above.
    /// </summary>
    [JsonPropertyName("_type")]
    public string? InternalType { get; set; }

    [JsonPropertyName("nullable")]
    public bool? Nullable { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    /// <summary>
    /// Held as decimal, so both whole and fractional JSON numbers are accepted.
    /// </summary>
    [JsonPropertyName("size")]
    public decimal? Size { get; set; }
}

public sealed class RelationDefinition
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("class")]
    public string? Class { get; set; }
}
    
/// <summary>
/// Each view is kept as a list of raw JsonElement values, so its inner structure is not checked at
/// this level.
/// </summary>
public sealed class ViewsDefinition
{
    [JsonPropertyName("index")]
    public List<System.Text.Json.JsonElement>? Index { get; set; }

    [JsonPropertyName("popup")]
    public List<System.Text.Json.JsonElement>? Popup { get; set; }

    [JsonPropertyName("create")]
    public List<System.Text.Json.JsonElement>? Create { get; set; }

    [JsonPropertyName("view")]
    public List<System.Text.Json.JsonElement>? View { get; set; }

    [JsonPropertyName("edit")]
    public List<System.Text.Json.JsonElement>? Edit { get; set; }
}
    
/// <summary>
/// The flags are non-nullable, so a key missing from the JSON leaves its flag false.
/// </summary>
public sealed class PermissionsDefinition
{
    [JsonPropertyName("create")]
    public bool Create { get; set; }

    [JsonPropertyName("read")]
    public bool Read { get; set; }

    [JsonPropertyName("update")]
    public bool Update { get; set; }

    [JsonPropertyName("delete")]
    public bool Delete { get; set; }

    [JsonPropertyName("list")]
    public bool List { get; set; }

    [JsonPropertyName("mass_edit")]
    public bool MassEdit { get; set; }

    [JsonPropertyName("excel_export")]
    public bool ExcelExport { get; set; }

    [JsonPropertyName("manage_triggers")]
    public bool ManageTriggers { get; set; }

    [JsonPropertyName("manage_content_templates")]
    public bool ManageContentTemplates { get; set; }

    [JsonPropertyName("show_change_log")]
    public bool ShowChangeLog { get; set; }
}
