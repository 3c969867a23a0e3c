/*
 * Describes a file to attach to a CRM record and the JSON reply returned after the upload.
 * FileUpload holds the record id, module and local path, and Validate checks them before the file
 * is used. FileUploadResponse nests an ApiResponse with id, type, string attributes and links,
 * plus a self link for the relationship.
 */
using RestSharp;
using JsonApiSerializer;
using JsonApiSerializer.ContractResolvers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestNet.Core;

#pragma warning disable CS8618

namespace RestNet.DataObjects;

[Serializable]
public class FileUpload
{
    public Module Module;
    public string Path;
    public int CrmId { get; set; }
    /// <summary>
    /// Lower-cased enum name of Module.
    /// </summary>
    public string ModuleLower => Module.ToString().ToLower();

    public FileUpload()
    { }

    public FileUpload(int crmId, Module module, string path)
    {
        CrmId = crmId;
        Module = module;
        Path = path;
    }

    /// <summary>
    ///    Checks that there is a file in the given path, and you have specified all fields required to upload the file.
    /// </summary>
    public void Validate()
    {
        // Ids below 1 count as unset; the parameterless constructor leaves CrmId at 0, so such an
        // object fails here.
        if (CrmId < 1)
            throw new InvalidDataException("CrmId must be set for file upload");
        // Checks only for a dot somewhere in the path, e.g. "report.pdf" passes and "report"
        // throws.
        if (!Path.Contains("."))
            throw new InvalidDataException("File must contain an extension");
        // The file must exist on the local disk when Validate runs.
        if (!System.IO.File.Exists(Path))
            throw new InvalidDataException("Couldn't find the file specified'");
    }
}

[Serializable]
public class FileUploadResponse
{
    public ApiResponse data { get; set; }
    public RelationLink links { get; set; }
}

public class ApiResponse
{
    public string id { get; set; }
    public string type { get; set; }
    public Dictionary<string, string> attributes { get; set; }
    public Links links { get; set; }
}

public class Links
{
    public string self { get; set; }
    public string inline { get; set; }
    public string download { get; set; }
}

public class RelationLink
{
    public string self { get; set; }
}
