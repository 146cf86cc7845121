/*
 * Newtonsoft converter that reads enum values from strings case-insensitively and writes them with
 * a lowercase first letter; for example, member AbcDef is written as abcDef.
 */
using Newtonsoft.Json;
using System;

namespace Gallerel.EnterpriseApi.Utilities
{
    public class JsonEnumConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // A non-string token yields null here, and Enum.Parse then throws; it also throws on
            // an unknown name.
            var value = reader.Value as string;
            return Enum.Parse(typeof(T), value, true);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var stringValue = value.ToString();
            writer.WriteValue(char.ToLowerInvariant(stringValue[0]) + stringValue.Substring(1));
        }
    }
}
