/*
 * Wraps Newtonsoft serialization with JSON:API settings. Reading uses CustomResolver with
 * round-trip ISO dates. Writing chooses a resolver by type and, when module info is given, adds a
 * TypeConverter that writes resource types as module names.
 */
using JsonApiSerializer;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestNet.DataObjects;

namespace RestNet.Helper;

public static class JsonHelper
{
    public static T JsonApiDeserialize<T>(string content) where T : class
    {
        var settings = new JsonApiSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            DateParseHandling = DateParseHandling.DateTime,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            Formatting = Formatting.Indented,
            ContractResolver = new CustomResolver(),
            NullValueHandling = NullValueHandling.Include
        };

        // Indented formatting only affects writing, so here it has no effect, while null values
        // are kept.
        return JsonConvert.DeserializeObject<T>(content, settings);
    }

    public static string JsonApiSerialize<T>(T crmObject, CrmObjectInfo module = null)
    {
        var settings = new JsonApiSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Include
        };

        // CrmObjectJson uses the camel-case resolver, which leaves dictionary keys such as a field
        // map unchanged. Every other type gets its names from CRM attributes through
        // CustomResolver.
        if (typeof(T) == typeof(CrmObjectJson))
        {
            settings.ContractResolver = new CamelCaseExceptDictionaryResolver();
        }
        else
        {
            settings.ContractResolver = new CustomResolver();

        }

        // The resource types are written as the CRM module names of the type and its relations.
        if (module != null)
        {
            settings.Converters.Add(new TypeConverter(module.GetModuleNames()));
        }

        return JsonConvert.SerializeObject(crmObject, settings);
    }
}
