/*
 * Mutable settings for one scan: exclusion patterns, dev-dependency, local and partial-result
 * switches, environment variables, extra arguments per package manager, archive extraction, Gradle
 * scope and module filters, and proxies.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IScanArguments
    {
        public ScanFilePattern ExcludePatterns { get; set; }

        public bool IgnoreDevDependencies { get; set; }

        public bool ShouldResolveDependenciesLocally { get; set; }

        public string NpmPartialResultsFallbackScriptPath { get; set; }

        public IDictionary<string, string> EnvironmentVariables { get; set; }

        public bool ShouldResolvePartialResults { get; set; }

        /// <summary>
        /// Keyed by package manager, so each one holds at most one extra argument string.
        /// </summary>
        public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; }

        public ICollection<string> ExtractArchives { get; set; }

        public int? ExtractDepth { get; set; }

        public ICollection<string> GradleExcludedScopes { get; set; }

        public ICollection<string> GradleIncludedScopes { get; set; }

        public ICollection<string> GradleDevDependenciesScopes { get; set; }

        public ICollection<string> GradleModulesToIgnore { get; set; }

        public ICollection<string> GradlePluginDependenciesScopes { get; set; }

        public ICollection<string> GradleModulesToInclude { get; set; }

        /// <summary>
        /// Keyed by ProxyType, so it holds at most one HTTP and one HTTPS proxy.
        /// </summary>
        public IDictionary<ProxyType, Proxy> Proxies { get; set; }

        /// <summary>
        /// JsonIgnore keeps this flag out of Json.NET serialization and deserialization, so it must
        /// be set in code after any JSON load.
        /// </summary>
        [JsonIgnore]
        public bool ShouldUseNewTreeStructure { get; set; }
    }
}
