/*
 * Models a JSON:API style body: a primary data record with type, id and string attributes, and an
 * optional included array of related records.
 */
using Newtonsoft.Json;

namespace RestNet.DataObjects
{
    public class Data
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("attributes")]
        public Dictionary<string, string> Attributes { get; set; }
    }

    public class CrmObjectJson
    {
        [JsonProperty("data")]
        public Data Data { get; set; }
    }

    public class CrmObjectJsonWithIncluded
    {
        [JsonProperty("data")]
        public Data Data { get; set; }
        [JsonProperty("included")]
        public Included[] Included { get; set; }
    }

    /// <summary>
    /// Included entries carry no id, so only type and attributes tell them apart.
    /// </summary>
    public class Included
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("attributes")]
        public Dictionary<string, string> Attributes { get; set; }
    }
}
