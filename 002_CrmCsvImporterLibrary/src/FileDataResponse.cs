/*
 * Typed shape of a single-file response: data carries the file's id and type, its attributes
 * (name, size, folder, flags and timestamps) and its links. Every property is nullable, so a field
 * absent from the JSON is null rather than a default such as false or 0.
 */
namespace CrmCsvImporterLibrary;

public class FileDataResponse
{
    public FileData? data { get; set; }
}

public class FileData
{
    public string? id { get; set; }
    public string? type { get; set; }
    public FileAttributes? attributes { get; set; }
    public FileLinks? links { get; set; }
}

public class FileAttributes
{
    public bool? secret { get; set; }
    public string? entity_no { get; set; }
    public int? folder_id { get; set; }
    public string? file_name { get; set; }
    public string? content_type { get; set; }
    /// <summary>
    /// Held as long, so sizes beyond the int range still fit.
    /// </summary>
    public long? file_size { get; set; }
    public string? file_access_type { get; set; }
    public string? file_category { get; set; }
    public string? file_usage_type { get; set; }
    public string? folder_path { get; set; }
    public bool? locked { get; set; }
    public bool? deleted { get; set; }
    public bool? archived { get; set; }
    public string? description { get; set; }
    public DateTime? created_at { get; set; }
    public DateTime? updated_at { get; set; }
}

public class FileLinks
{
    public string? self { get; set; }
    public string? inline { get; set; }
    public string? download { get; set; }
    public string? public_link { get; set; }
}
