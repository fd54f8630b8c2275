using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace Peldera.SourceResolver
{
    /// <summary>
    /// Type is written by name rather than number, so renaming an enum member changes the JSON.
    /// </summary>
    public sealed class Fingerprint
    {
        /// <summary>
        /// The type of the fingerprint
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public FingerprintType Type { get; set; }

        /// <summary>
        /// The value of the fingerprint
        /// </summary>
        public string Value { get; set; }
    }
}
