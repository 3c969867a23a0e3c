/*
 * Maps a JSON error body: an "errors" array whose entries each carry status and detail text.
 */
using Newtonsoft.Json;

namespace RestNet.DataObjects;
#pragma warning disable CS8618

public class ApiErrors
{
    [JsonProperty("errors")]
    public Error[] Errors { get; set; }
}

public class Error
{
    [JsonProperty("status")]
    public string Status;
    [JsonProperty("detail")]
    public string Detail;
}
