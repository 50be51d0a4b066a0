/*
 * Implements MvvmCross's JSON converter interface on Json.NET, and every overload uses one static
 * settings object. As a result, enums are written and read by name, dates use ISO 8601 format and
 * output is unindented.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MvvmCross.Platform;
using MvvmCross.Platform.Platform;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Gandalf.Utils.MvxJson
{
    /// <summary>
    /// Simple Json Converter.
    /// </summary>
    public class MvxJsonConverter : IMvxJsonConverter
    {
        /// <summary>
        /// Shared by all calls; ReferenceLoopHandling.Serialize writes self-referencing objects
        /// again instead of skipping them or throwing.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            Converters = new List<JsonConverter>
            {
                new MvxEnumJsonConverter(),
            },
            DateFormatHandling = DateFormatHandling.IsoDateFormat
        };

        public T DeserializeObject<T>(string inputText)
        {
            return JsonConvert.DeserializeObject<T>(inputText, Settings);
        }

        public string SerializeObject(object toSerialise)
        {
            return JsonConvert.SerializeObject(toSerialise, Formatting.None, Settings);
        }

        public object DeserializeObject(Type type, string inputText)
        {
            return JsonConvert.DeserializeObject(inputText, type, Settings);
        }

        /// <summary>
        /// The StreamReader's using block also disposes the passed stream once reading ends.
        /// </summary>
        public T DeserializeObject<T>(Stream stream)
        {
            JsonSerializer serializer = JsonSerializer.Create(Settings);

            using (StreamReader streamReader = new StreamReader(stream))
                using (JsonTextReader reader = new JsonTextReader(streamReader))
            {
                return serializer.Deserialize<T>(reader);
            }
        }
    }

    /// <summary>
    /// Applies to any enum type: it writes the member name through ToString and parses that name
    /// back when reading.
    /// </summary>
    public class MvxEnumJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType.GetTypeInfo().IsEnum;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string val = reader.Value.ToString();
            // Matching is case-sensitive. Because Enum.Parse also accepts numeric strings, a JSON
            // number such as 2 is read as the enum value 2.
            return Enum.Parse(objectType, val, false);
        }
    }


}
