/*
 * Base type for dependency resolution results. The converter attribute makes deserialization
 * choose V1 or V2 by content, and the two enum properties serialize as their names rather than as
 * numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver
{
    [JsonConverter(typeof(DependencyResolutionResultConverter))]
    public abstract class DependencyResolutionResult
    {
        public string PackageManagerFile { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResolvingModuleType ResolvingModuleType { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public DependencyResolverStatus DependencyResolverStatus { get; set; }

        public string Message { get; set; }
    }
}
