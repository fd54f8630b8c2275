/*
 * Holds every resolved setting for one run and implements the resolver, multi-source and client
 * configuration interfaces, so a single object can be passed to all three. Most members are plain
 * properties. The two methods add entries to the AdditionalScanArguments and Proxies dictionaries.
 * Both call Add on them without creating them, so those dictionaries must already be assigned.
 */
using System.Collections.Generic;
using Peldera.SourceResolver;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaResolver.Utils;
using Serilog.Events;

namespace ScaResolver.Configuration
{
    public class ScaResolverConfiguration : IScaResolverConfiguration, IMultiSourceConfiguration, ScaAppClient.IScaAppClientConfiguration
    {
        /// <summary>
        /// Init-only: the mode is fixed when the object is created and cannot change afterwards.
        /// </summary>
        public ExecutionMode Mode { get; init; }

        public string ScanPath { get; set; }

        public string ResolverResultPath { get; set; }

        public string ProjectName { get; set; }

        public string Account { get; set; }

        public string Username { get; set; }
        
        public string ExcludePatterns { get; set; }

        public string LogsDirectory { get; set; }

        public LogEventLevel LogLevel { get; set; }

        public bool Quiet { get; set; }

        public SeverityThreshold SeverityThreshold { get; set; }

        public int ScanReportWaitForFinishDelayInSeconds { get; set; }

        public int ScanReportMaxRetires { get; set; }

        public string ServerUrl { get; set; }

        public string SaveEvidencePath { get; set; }

        public bool DisableEvidenceCloudAnalysis { get; set; }

        public IReadOnlyCollection<string> ProjectTeams { get; set; }

        public string AuthenticationServerUrl { get; set; }

        public string Password { get; set; }

        public string ScaAppUrl { get; set; }

        public PythonVersion? PythonVersion { get; set; }

        public bool IgnoreDevDependencies { get; set; }

        public ICollection<string> ExtractArchives { get; set; }

        public int ExtractDepth { get; set; }

        public bool NoUploadManifest { get; set; }

        public string ManifestsPath { get; set; }

        public string SastUserName { get; set; }

        public string SastPassword { get; set; }

        public string SastProjectId { get; set; }

        public string SastProjectName { get; set; }

        public string SastServer { get; set; }
        
        /// <summary>
        /// Holds one argument string per package manager; filled through
        /// AdditionalPackageManagerParameters.
        /// </summary>
        public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; }
        
        public int OldResultsThresholdMinutes { get; set; }
        public ICollection<string> GradleDevDependenciesScopes { get; set; }
        public ICollection<string> GradleIncludeScopes { get; set; }
        public ICollection<string> GradleExcludedScopes { get; set; }
        public ICollection<string> GradleModulesToIgnore { get; set; }
        public ICollection<string> GradlePluginDependenciesScopes { get; set; }
        public ICollection<string> GradleModulesToInclude { get; set; }

        public bool BypassExitCode { get; set; }

        /// <summary>
        /// Holds at most one proxy per proxy type, because entries are added with Add.
        /// </summary>
        public IDictionary<ProxyType, Proxy> Proxies { get; set; }

        public string ReportPath { get; set; }

        public ICollection<ReportType> ReportType { get; set; }

        public ICollection<ReportContent> ReportContent { get; set; }

        public ICollection<ReportExtension> ReportExtension { get; set; }

        public void AdditionalPackageManagerParameters(string parameters, DependencyType packageManager)
        {
            // A null or empty string adds no entry, so an unset option leaves the dictionary
            // untouched; a second non-empty value for the same package manager throws
            // ArgumentException, as IDictionary.Add rejects an existing key.
            if (!string.IsNullOrEmpty(parameters))
            {
                AdditionalScanArguments.Add(packageManager, parameters);
            }
        }

        /// <summary>
        /// Adds the proxies given as "type:host:port[@user:password]" strings; a null collection
        /// adds none.
        /// </summary>
        public void ProxiesParameters(ICollection<string> proxies)
        {
            // Each parsed pair is added with Add, so two entries of the same proxy type make the
            // second Add throw ArgumentException.
            foreach (var (type, proxy) in ProxyArgumentsParser.ParseProxies(proxies ?? new List<string>()))
            {
                Proxies.Add(type, proxy);
            }
        }
    }
}
