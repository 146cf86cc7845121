/*
 * Reads an object shaped like { "key": { fields } } into one key/result pair from the add-file
 * results type by walking JSON tokens by hand. Keys and inner property names are lowercased, so
 * matching ignores case. Only id and last_update_time are copied into the File; other inner
 * properties are read and discarded. If several object-valued properties appear, the last one
 * overwrites key and result.
 */
using System;
using static Gallerel.Sync.V3Api.Results.Results.Folders.Files.Add;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Gallerel.Sync.V3Api
{
    public class KeyJsonPairConverter : CustomCreationConverter<KeyValuePair<string, File>>
    {
        /// <summary>
        /// ReadJson builds its own pair, so this empty instance is only what the base class
        /// creates.
        /// </summary>
        public override KeyValuePair<string, File> Create(Type objectType)
        {
            return new KeyValuePair<string, File>();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var keyvaluepair = new KeyValuePair<string, File>();
            // The reader starts at the object's StartObject, so the first Read moves to the first
            // property name.
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    var key = reader.Value.ToString().ToLower();
                    if (reader.Read() && reader.TokenType == JsonToken.StartObject)
                    {
                        keyvaluepair.key = key;
                        keyvaluepair.result = new File();
                        while (reader.Read())
                        {
                            if (reader.TokenType == JsonToken.PropertyName)
                            {
                                var innervalue = reader.Value.ToString().ToLower();
                                if (reader.Read())
                                {
                                    switch (innervalue)
                                    {
                                        case "last_update_time":
                                            // DateTime.Parse uses the current culture, whether
                                            // reader.Value is a string or a date the reader
                                            // already parsed.
                                            keyvaluepair.result.last_update_time = DateTime.Parse(reader.Value.ToString());
                                            break;
                                        case "id":
                                            keyvaluepair.result.id = reader.Value.ToString();
                                            break;
                                    }
                                }
                            }
                            else if (reader.TokenType == JsonToken.EndObject)
                            {
                                break;
                            }
                        }
                    }
                }
                else if (reader.TokenType == JsonToken.EndObject)
                {
                    // The outer EndObject ends reading; if no object-valued property was seen, key
                    // and result keep their defaults.
                    break;
                }
            }

            return keyvaluepair;
        }
    }
}
