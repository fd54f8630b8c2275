/*
 * Newtonsoft.Json model of a NuGet packages.lock.json file, with dependencies grouped first by
 * target framework and then by package name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver
{
    public sealed class ProjectLockFile
    {
        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }

        [JsonProperty(PropertyName = "dependencies")]
        public Dictionary<string, Dictionary<string, ProjectLockFileDependency>> TargetFrameWorks { get; set; }

        /// <summary>
        /// Carries no JsonProperty attribute and starts as FullResults.
        /// </summary>
        public DependencyResolverStatus DependencyResolverStatus { get; set; } = DependencyResolverStatus.FullResults;
    }

    public sealed class ProjectLockFileDependency
    {
        [JsonProperty(PropertyName = "dependencies")]
        public Dictionary<string, string> Dependencies { get; set; }

        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public NugetDependencyType Type { get; set; }

        /// <summary>
        /// Maps the lock file's resolved field, the version NuGet chose; the type string is read
        /// into NugetDependencyType by name.
        /// </summary>
        [JsonProperty(PropertyName = "resolved")]
        public string Version { get; set; }
    }
}
