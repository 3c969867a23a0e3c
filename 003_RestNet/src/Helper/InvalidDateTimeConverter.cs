/*
 * Reads JSON dates, turning null and values starting with "0000" or a minus sign into null, and
 * writes values unchanged.
 */
using Newtonsoft.Json.Converters;

namespace RestNet.Helper;

using Newtonsoft.Json;
using System;

public class InvalidDateTimeConverter : DateTimeConverterBase
{
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.Value == null) return null;

        if (reader.Value.ToString().StartsWith("0000") || reader.Value.ToString().StartsWith("-")) return null;

        // Any other value goes through Convert.ToDateTime, which throws if it cannot be converted.
        return Convert.ToDateTime(reader.Value);
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        writer.WriteValue(value);
    }
}
