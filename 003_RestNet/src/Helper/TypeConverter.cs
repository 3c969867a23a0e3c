/*
 * Rewrites JSON:API resource type values to CRM module names while writing. A value is looked up
 * in the map when the writer path contains "type" together with "data" or "included". Every other
 * value passes through.
 */
namespace RestNet.Helper;

using Newtonsoft.Json;

public class TypeConverter : JsonConverter
{
    public TypeConverter(Dictionary<string, string> module)
    {
        this.Module = module;
    }

    private Dictionary<string, string> Module { get; set; }
    public override bool CanConvert(Type objectType)
    {
        return true;
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }
    
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (
            (
                writer.Path.Contains("data") && writer.Path.Contains("type")
            )
            ||
            (
                writer.Path.Contains("included") && writer.Path.Contains("type")
            ) 
            )
        {
            // A value with no entry in the map throws KeyNotFoundException.
            writer.WriteValue(Module[value.ToString()!]);
            return;
        }
        writer.WriteValue(value);
    }
}
