/*
 * Json.NET converter for DateTime and nullable DateTime. Reading returns null for blank, all-zero
 * or unparsable text, and otherwise the value parsed with the current culture. Writing emits only
 * the yyyy-MM-dd date, dropping the time, or null.
 */
using Newtonsoft.Json;
using System;

namespace Core.Helpers;

public class SafeNullableDateConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return
            objectType == typeof(DateTime?) ||
            objectType == typeof(DateTime);
    }

    public override object ReadJson(
        JsonReader reader,
        Type objectType,
        object existingValue,
        JsonSerializer serializer)
    {
        var value = reader.Value?.ToString();

        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Bad date from server
        if (value == "0000-00-00" ||
            value == "0000-00-00 00:00:00")
            return null;

        // Null is returned here and above even when the target type is a non-nullable DateTime.
        if (DateTime.TryParse(value, out var dt))
            return dt;

        return null;
    }

    public override void WriteJson(
        JsonWriter writer,
        object value,
        JsonSerializer serializer)
    {
        if (value is DateTime dt)
            writer.WriteValue(dt.ToString("yyyy-MM-dd"));
        else
            writer.WriteNull();
    }
}
