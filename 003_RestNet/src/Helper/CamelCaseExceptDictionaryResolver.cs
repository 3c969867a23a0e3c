/*
 * Camel-cases property names during JSON serialization but writes dictionary keys exactly as
 * given.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RestNet.Helper;

public class CamelCaseExceptDictionaryResolver : CamelCasePropertyNamesContractResolver
{
    protected override string ResolveDictionaryKey(string dictionaryKey)
    {
        return dictionaryKey;
    }
}
