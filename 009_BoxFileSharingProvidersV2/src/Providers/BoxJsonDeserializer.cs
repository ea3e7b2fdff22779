/*
 * Converts the service's JSON replies into model objects, and model objects back into JSON, using
 * one shared set of Newtonsoft settings. RestSharp hands in a response whose body goes to the
 * string overload, and Serialize uses the same settings.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RestSharp;
using RestSharp.Deserializers;

namespace Box.FileSharing.Providers.V2
{
    /// <summary>
    /// Reads and writes the service's JSON: lower_snake_case names, and an item typed BoxResource
    /// made a BoxFile, BoxFolder or BoxWebLink by its "type".
    /// </summary>
    public class BoxJsonDeserializer : IDeserializer
    {
        private readonly JsonSerializerSettings _settings;

        public BoxJsonDeserializer(NullValueHandling nullValueHandling)
        {
            // Names map by snake case, so a property SharedLink reads and writes as shared_link;
            // dates use the same offset format that RequestBuilder writes.
            _settings = new JsonSerializerSettings
            {
                NullValueHandling = nullValueHandling,
                ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
                DateFormatString = "yyyy-MM-ddTHH:mm:sszzz",
                Converters = { new BoxResourceConverter() }
            };
        }

        public T Deserialize<T>(IRestResponse response)
        {
            return Deserialize<T>(response.Content);
        }

        public T Deserialize<T>(string content)
        {
            return JsonConvert.DeserializeObject<T>(content, _settings);
        }

        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, _settings);
        }

        private class BoxResourceConverter : JsonConverter
        {
            /// <summary>
            /// Writing falls back to Newtonsoft's default, so WriteJson is never reached.
            /// </summary>
            public override bool CanWrite => false;

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(BoxResource);
            }

            /// <summary>
            /// Loads the whole object first so its "type" can be read, then fills the chosen
            /// subclass from a new reader over it. Populate does not re-enter this converter,
            /// because CanConvert matches BoxResource itself and not its subclasses. For example,
            /// {"type":"folder"} becomes a BoxFolder, an unknown or missing type gives a plain
            /// BoxResource, and a JSON null stays null.
            /// </summary>
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                JObject item = JObject.Load(reader);
                BoxResource resource;
                switch ((string)item["type"])
                {
                    case "file":
                        resource = new BoxFile();
                        break;
                    case "folder":
                        resource = new BoxFolder();
                        break;
                    case "web_link":
                        resource = new BoxWebLink();
                        break;
                    default:
                        resource = new BoxResource();
                        break;
                }
                serializer.Populate(item.CreateReader(), resource);
                return resource;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
