/*
 * Carries the settings for one scan: the project download location, exclusion patterns,
 * dependency-handling switches, Gradle scope and module lists, proxies and extra arguments per
 * dependency type. The dictionaries and ExcludePatterns start empty, and three flags start true.
 * ExtractArchives, ExtractDepth and the six Gradle collections have no initializer and start null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Newtonsoft.Json;


namespace Peldera.SourceResolver
{
    public sealed class ScanArguments : IScanArguments
    {

        /// <summary>
        /// Each new instance gets a fresh random id unless a caller or the JSON being read assigns
        /// one.
        /// </summary>
        public Guid ScanId { get; set; } = Guid.NewGuid();

        public Uri ProjectDownloadUrl { get; set; }

        public ScanFilePattern ExcludePatterns { get; set; } = new ScanFilePattern();

        public bool IgnoreDevDependencies { get; set; }

        public string NpmPartialResultsFallbackScriptPath { get; set; }

        /// <summary>
        /// Resolve dependencies locally
        /// </summary>
        public bool ShouldResolveDependenciesLocally { get; set; } = true;

        public IDictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Defaults to an empty read-only map; entries can only be supplied by assigning a whole
        /// new map, since the interface has no add.
        /// </summary>
        public IReadOnlyDictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; } =
            new ReadOnlyDictionary<string, PythonVersion>(new Dictionary<string, PythonVersion>());

        public ICollection<string> ExtractArchives { get; set; }
        
        /// <summary>
        /// Null means no depth was given.
        /// </summary>
        public int? ExtractDepth { get; set; }

        public ICollection<string> GradleExcludedScopes { get; set; }
        public ICollection<string> GradleIncludedScopes { get; set; }
        public ICollection<string> GradleDevDependenciesScopes { get; set; }
        public ICollection<string> GradleModulesToIgnore { get; set; }
        public ICollection<string> GradleModulesToInclude { get; set; }
        public ICollection<string> GradlePluginDependenciesScopes { get; set; }

        public bool ShouldUseHoistFlagWhenUseLerna { get; set; } = true;

        public bool ShouldResolvePartialResults { get; set; } = true;

        /// <summary>
        /// JsonIgnore keeps this flag out of JSON in both directions, so after deserialization it
        /// is false and must be set in code.
        /// </summary>
        [JsonIgnore]
        public bool ShouldUseNewTreeStructure { get; set; }

        public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; } = new Dictionary<DependencyType, string>();

        public IDictionary<ProxyType, Proxy> Proxies { get; set; } = new Dictionary<ProxyType, Proxy>();
    }
}
