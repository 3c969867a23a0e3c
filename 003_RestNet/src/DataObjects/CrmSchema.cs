using JsonApiSerializer;
using Newtonsoft.Json;
using RestNet.Core;
using RestSharp;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace RestNet.DataObjects;

public class Schema
{
    /// <summary>
    /// Column details for one attribute in a module's schema.
    /// </summary>
    public class DatabaseColumnAttributes
    {
        [JsonProperty("_type")]
        public string InternalType { get; set; }

        [JsonProperty("nullable")]
        public bool? Nullable { get; set; }

        [JsonProperty("size")]
        public int? Size { get; set; }
    }
}

/// <summary>
/// Structure of a schema cache item.
/// - Snapshot holds a read-only snapshot of module definitions & attributes.
/// - RefreshAtUtc indicates when the cache entry is considered stale.
/// - Gate is a per-entry lock object.
/// </summary>
internal sealed class SchemaCacheItem
{
    // module -> (attribute -> definition), read-only snapshots
    public ReadOnlyDictionary<string, ReadOnlyDictionary<string, Schema.DatabaseColumnAttributes>>? Snapshot;
    // wall-clock UTC time after which the snapshot should be refreshed
    public DateTime RefreshAtUtc;
    // per-entry lock object
    public readonly object Gate = new();
}

/// <summary>
/// Display and edit settings for one schema attribute.
/// </summary>
public class SchemaAttributeProperties
{
    public string Type { get; set; }
    public bool Readonly { get; set; }
    public string Label { get; set; }
    public bool Editable { get; set; }
}

public class SchemaListing
{
    /// <summary>
    /// Values stay untyped objects, because their shape varies by attribute.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> Attributes { get; set; }
}
