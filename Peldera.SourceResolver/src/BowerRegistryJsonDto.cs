/*
 * Holds Bower registry settings read from JSON with Newtonsoft.Json. Three properties carry
 * explicit hyphenated JSON names because those keys can't be C# identifiers, and the rest bind by
 * Newtonsoft's default name matching. Storage and Scripts bind as nested objects.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace Peldera.SourceResolver
{
    public sealed class BowerRegistryJsonDto
    {
        public string Registry { get; set; }
        public string Proxy { get; set; }
        [JsonProperty(PropertyName = "https-proxy")]
        public string HttpsProxy { get; set; }
        public List<string> Resolvers { get; set; }
        public string Cwd { get; set; }
        public string Directory { get; set; }
        [JsonProperty(PropertyName = "shorthand-resolver")]
        public string ShorthandResolver { get; set; }
        public string Ca { get; set; }
        public bool Color { get; set; }
        /// <summary>
        /// Stays 0 when the key is absent, since a value type gets its default rather than null.
        /// </summary>
        public int Timeout { get; set; }
        [JsonProperty("strict-ssl")]
        public bool StrictSsl { get; set; }
        public Storage Storage { get; set; }
        public bool Interactive { get; set; }
        public List<string> ShallowCloneHosts { get; set; }
        public Scripts Scripts { get; set; }
        public List<string> IgnoredDependencies { get; set; }
    }
}
