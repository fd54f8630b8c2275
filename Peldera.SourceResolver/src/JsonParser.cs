/*
 * Thin Json.NET wrappers that deserialize a file or string to a requested type and test whether
 * text is a JSON object.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver
{
    public sealed class JsonParser : IJsonFileParser
    {
        public T Parse<T>(string filePath)
        {
            // The using declaration closes the reader when the method returns, after the whole
            // content has been read.
            using var r = new StreamReader(filePath);
            return JsonConvert.DeserializeObject<T>(r.ReadToEnd());
        }

        public T ParseString<T>(string serializedObject)
        {
            return JsonConvert.DeserializeObject<T>(serializedObject);
        }

        public bool IsJsonObject(string jsonString)
        {
            // Arrays and primitive values give false; text that is not valid JSON makes
            // JToken.Parse throw.
            return JToken.Parse(jsonString) is JObject;
        }
    }
}
