using System.Collections.Generic;
using CommandLine;
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Serilog.Events;

namespace Peldera.ScaResolver.CommandLineArgs
{
    /// <summary>
    /// The default verb, so a run with no verb name takes this mode.
    /// </summary>
    [Verb("online", isDefault: true, HelpText = "Resolves the dependencies locally and upload the results to the cloud.")]
    public class OnlineCommandLineFlags
    {
        [Option('s', "scan-path", HelpText = "Target directory to scan", Required = true)]
        public string ScanPath { get; set; }

        [Option('n', "project-name", HelpText = "Name of the project to use (if the project doesn't exist, it will be created)")]
        public string ProjectName { get; set; }

        [Option('e', "excludes", HelpText = "File pattern to exclude from scan (comma separated)")]
        public string ExcludePatterns { get; set; }

        /// <summary>
        /// Optional here, but the cloud executor rejects an empty server URL, so it has to come
        /// from here or from the config file.
        /// </summary>
        [Option("server-url", HelpText = "URL of the ScaApp API endpoint")]
        public string ServerUrl { get; set; }

        [Option("authentication-server-url", HelpText = "URL of the authentication server endpoint")]
        public string AuthenticationServerUrl { get; set; }

        [Option("log-level", HelpText = "Logging level")]
        public LogEventLevel LogLevel { get; set; }

        [Option('q', "quiet", HelpText = "If set, logs will not be written to stdout")]
        public bool IsQuiet { get; set; }

        /// <summary>
        /// The exit code is decided by this threshold, not by the scan result alone.
        /// </summary>
        [Option("severity-threshold", HelpText = "The vulnerability severity level from which to return an error exit code")]
        public SeverityThreshold SeverityThreshold { get; set; }

        [Option('a', "account", HelpText = "Authentication server account")]
        public string Account { get; set; }

        [Option('u', "username", HelpText = "Authentication server username")]
        public string Username { get; set; }

        /// <summary>
        /// Required even when cloud analysis is disabled, because the parser checks it before any
        /// mode is picked.
        /// </summary>
        [Option('p', "password", HelpText = "Authentication server password", Required = true)]
        public string Password { get; set; }

        [Option('t', "project-teams", HelpText = "Comma separated teams to be assigned to the project", Separator = ',')]
        public ICollection<string> ProjectTeams { get; set; }

        [Option('c', "config-path", HelpText = "Configuration file location")]
        public string ConfigFileLocation { get; set; }

        [Option("save-evidence-path", HelpText = "Path to the file to save evidence results")]
        public string SaveEvidencePath { get; set; }

        /// <summary>
        /// When set, the cloud executor only scans and saves evidence, and skips authentication,
        /// upload and analysis.
        /// </summary>
        [Option('l', "disable-cloud-analysis", HelpText = "Disables the evidence analysis in cloud")]
        public bool DisableEvidenceCloudAnalysis { get; set; }

        [Option("python-version", HelpText = "Python version used to scan (V2 or V3)", Required = false)]
        public PythonVersion? PythonVersion { get; set; }

        [Option('i', "ignore-dev-dependencies", HelpText = "If set, dev dependencies won't be listed", Required = false, Default = false)]
        public bool IgnoreDevDependencies { get; set; }

        [Option("extract-archives", HelpText = "Comma separated archives extensions to be extracted", Separator = ',', Default = new[] { "zip", "ear", "war" })]
        public ICollection<string> ExtractArchives { get; set; }

        [Option("extract-depth", HelpText = "Extraction depth level", Default = 1)]
        public int ExtractDepth { get; set; }

        /// <summary>
        /// Only manifest upload is skipped; the resolver result is still sent for analysis.
        /// </summary>
        [Option("no-upload-manifest", HelpText = "If set, manifest files won't be uploaded")]
        public bool NoUploadManifest { get; set; }

        /// <summary>
        /// The SAST scan runs only when user name, password and at least one of project id or
        /// project name are set; otherwise it is skipped with a warning.
        /// </summary>
        [Option("cxuser", HelpText = "SAST Authentication server username", Required = false)]
        public string SastUserName { get; set; }

        [Option("cxpassword", HelpText = "SAST Authentication server password", Required = false)]
        public string SastPassword { get; set; }

        [Option("cxprojectid", HelpText = "Id of the SAST project to use", Required = false)]
        public string SastProjectId { get; set; }

        [Option("cxprojectname", HelpText = "Name of the SAST project to use", Required = false)]
        public string SastProjectName { get; set; }

        /// <summary>
        /// Passed on as is; there is no check that it is set.
        /// </summary>
        [Option("cxserver", HelpText = "URL of the SAST server endpoint", Required = false)]
        public string SastServer { get; set; }

        [Option("bower-parameters", HelpText = "Parameters to be passed to bower package manager directly", Required = false)]
        public string BowerAdditionalParameters { get; set; }

        [Option("composer-parameters", HelpText = "Parameters to be passed to composer package manager directly", Required = false)]
        public string ComposerAdditionalParameters { get; set; }

        [Option("gradle-parameters", HelpText = "Parameters to be passed to gradle package manager directly", Required = false)]
        public string GradleAdditionalParameters { get; set; }

        [Option("gradle-dev-scopes", HelpText = "Gradle user defined dev dependencies scopes", Required = false, Separator = ',')]
        public ICollection<string> GradleDevDependenciesScopes { get; set; }

        [Option("gradle-include-scopes", HelpText = "Gradle dependencies included scopes", Required = false, Separator = ',')]
        public ICollection<string> GradleIncludeScopes { get; set; }

        [Option("gradle-exclude-scopes", HelpText = "Gradle dependencies excluded scopes", Required = false, Separator = ',')]
        public ICollection<string> GradleExcludedScopes { get; set; }

        [Option("gradle-ignore-modules", HelpText = "Gradle excluded project submodules", Required = false, Separator = ',')]
        public ICollection<string> GradleModulesToIgnore { get; set; }

        [Option("lerna-parameters", HelpText = "Parameters to be passed to lerna package manager directly", Required = false)]
        public string LernaAdditionalParameters { get; set; }

        [Option("maven-parameters", HelpText = "Parameters to be passed to maven package manager directly", Required = false)]
        public string MavenAdditionalParameters { get; set; }

        [Option("npm-parameters", HelpText = "Parameters to be passed to npm package manager directly", Required = false)]
        public string NpmAdditionalParameters { get; set; }

        [Option("nuget-parameters", HelpText = "Parameters to be passed to nuget package manager directly", Required = false)]
        public string NugetAdditionalParameters { get; set; }

        [Option("pip-parameters", HelpText = "Parameters to be passed to pip package manager directly", Required = false)]
        public string PipAdditionalParameters { get; set; }

        [Option("sbt-parameters", HelpText = "Parameters to be passed to sbt package manager directly", Required = false)]
        public string SbtAdditionalParameters { get; set; }

        [Option("yarn-parameters", HelpText = "Parameters to be passed to yarn package manager directly", Required = false)]
        public string YarnAdditionalParameters { get; set; }

        /// <summary>
        /// Relative to the working directory when no absolute path is given.
        /// </summary>
        [Option("report-path", HelpText = "Path to the exported reports", Required = false, Default = "reports")]
        public string ReportPath { get; set; }

        /// <summary>
        /// The defaults give one Risk report, all content, as JSON; passing any value replaces the
        /// whole default list.
        /// </summary>
        [Option("report-type", HelpText = "Report type to be exported. Available: Risk", Required = false, Default = new[] { Peldera.ScaAppClient.ReportType.Risk }, Separator = ',')]
        public ICollection<ReportType> ReportType { get; set; }

        [Option("report-content", HelpText = "Report content to be exported. Available: All, Packages, Vulnerabilities, Licenses", Required = false, Default = new[] { Peldera.ScaAppClient.ReportContent.All }, Separator = ',')]
        public ICollection<ReportContent> ReportContent { get; set; }

        [Option("report-extension", HelpText = "Report extensions to be exported. Available: Json, Xml, Csv, Pdf", Required = false, Default = new[] { Peldera.ScaAppClient.ReportExtension.Json }, Separator = ',')]
        public ICollection<ReportExtension> ReportExtension { get; set; }
    }
}
