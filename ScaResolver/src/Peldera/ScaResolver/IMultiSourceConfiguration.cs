/*
 * Declares the settings read through Config.Net for scanning and uploading, where the Option
 * attributes give the value used when a key is absent.
 */
using Config.Net;
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Serilog.Events;

namespace Peldera.ScaResolver
{
    /// <summary>
    /// An abstraction over config related to sources that can be scanned
    /// </summary>
    public interface IMultiSourceConfiguration
    {
        string ProjectName { get; }

        /// <summary>
        /// Defaults to an empty string rather than null when no pattern is configured.
        /// </summary>
        [Option(DefaultValue = "")]
        string ExcludePatterns { get; }

        [Option(DefaultValue = LogEventLevel.Information)]
        LogEventLevel LogLevel { get; }

        /// <summary>
        /// None is the default, the last member of the enum after Low, Medium and High.
        /// </summary>
        [Option(DefaultValue = SeverityThreshold.None)]
        SeverityThreshold SeverityThreshold { get; }

        string Account { get; }
        string Username { get; }
        string AuthenticationServerUrl { get; }
        string ServerUrl { get; }
        string SaveEvidencePath { get; }
        string ResolverResultPath { get; }
        string ManifestsPath { get; }


        /// <summary>
        /// see <see cref="ScaResolverConfiguration.DisableEvidenceCloudAnalysis"/>
        /// </summary>
        bool DisableEvidenceCloudAnalysis { get; }

        /// <summary>
        /// see <see cref="ScaResolverConfiguration.PythonVersion"/>
        /// </summary>
        PythonVersion? PythonVersion { get; }


        [Option(DefaultValue = false)]
        bool IgnoreDevDependencies { get; }

        /// <summary>
        /// Unlike the members above, the SAST settings also have setters, so they can be assigned
        /// after loading.
        /// </summary>
        string SastUserName { get; set; }

        string SastPassword { get; set; }

        string SastProjectId { get; set; }

        string SastProjectName { get; set; }

        string SastServer { get; set; }
    }
}
