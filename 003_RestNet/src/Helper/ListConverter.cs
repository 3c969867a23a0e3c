/*
 * Converts between a List<string> and one string joined by the constructor's separator. An empty
 * join is written as null, and null or empty input reads as an empty list.
 */
using Newtonsoft.Json;

namespace RestNet.Helper;

public class ListConverter : JsonConverter
{
    public string Converter;
    public ListConverter(string converter)
    {
        Converter = converter;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        var val = string.Join(Converter, (List<string?>)value);
        serializer.Serialize(writer, !string.IsNullOrEmpty(val) ? val : null);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var lst = new List<string>();
        if (string.IsNullOrEmpty(reader.Value?.ToString()))
        {
            return lst;
        }

        // Empty pieces are dropped, so "a;;b" with ";" reads as ["a", "b"].
        lst = new List<string>(reader.Value?.ToString()!.Split(new [] { Converter }, StringSplitOptions.RemoveEmptyEntries));
        return lst;

    }

    public override bool CanConvert(Type objectType)
    {
        throw new AccessViolationException();
    }
}
