/*
 * Holds the options parsed from the command line by the CommandLineParser library, with one
 * property per flag bound through its Option attribute. Each attribute gives a long name, often a
 * one-letter short name, help text, and sometimes a default or a comma separator. Only the scan
 * path is required by the parser; the rest are optional, and a few carry a Default. The class also
 * implements IMultiSourceConfiguration, so the same parsed values can be passed on as that
 * interface.
 */
using CommandLine;
using Peldera.SourceResolver;
using Serilog.Events;
using System.Collections.Generic;

namespace Peldera.ScaResolver
{
    /// <summary>
    /// Sealed and settable throughout, because the parser creates the instance and assigns each
    /// property from its matching flag.
    /// </summary>
    public sealed class CommandLineFlags : IMultiSourceConfiguration
    {
        /// <summary>
        /// This is the only option marked Required = true, so parsing fails with an error when -s
        /// or --scan-path is missing.
        /// </summary>
        [Option('s', "scan-path", Required = true, HelpText = "Target directory to scan")]
        public string ScanPath { get; set; }

        [Option('n', "project-name", HelpText =
            "Name of the project to use (if the project doesn't exist, it will be created)")]
        public string ProjectName { get; set; }

        /// <summary>
        /// Kept as one raw string. No Separator is set, so a value such as "*.tmp,build" reaches
        /// this property unsplit.
        /// </summary>
        [Option('e', "excludes", HelpText = "File pattern to exclude from scan (comma separated)")]
        public string ExcludePatterns { get; set; }

        [Option("server-url", HelpText = "URL of the ScaApp API endpoint")]
        public string ServerUrl { get; set; }

        [Option("authentication-server-url", HelpText = "URL of the authentication server endpoint")]
        public string AuthenticationServerUrl { get; set; }

        /// <summary>
        /// No Default is given, so without --log-level the property keeps the enum's zero value,
        /// which for Serilog's LogEventLevel is Verbose.
        /// </summary>
        [Option("log-level", HelpText = "Logging level")]
        public LogEventLevel LogLevel { get; set; }

        /// <summary>
        /// A switch: its presence alone sets it to true, with no value after it.
        /// </summary>
        [Option('q', "quiet", HelpText = "If set, logs will not be written to stdout")]
        public bool IsQuiet { get; set; }

        /// <summary>
        /// Parsed from the name of an enum member. With no Default, an absent flag leaves the
        /// enum's zero value.
        /// </summary>
        [Option("severity-threshold", HelpText =
            "The vulnerability severity level from which to return an error exit code")]
        public SeverityThreshold SeverityThreshold { get; set; }

        [Option('a', "account", HelpText = "Authentication server account")]
        public string Account { get; set; }

        [Option('u', "username", HelpText = "Authentication server username")]
        public string Username { get; set; }

        /// <summary>
        /// Not required by the parser, since --disable-cloud-analysis makes no authentication
        /// call.
        /// </summary>
        [Option('p', "password", HelpText = "Authentication server password")]
        public string Password { get; set; }

        /// <summary>
        /// Separator = ',' makes the parser split one argument into items, so -t "red,blue" yields
        /// two entries, red and blue.
        /// </summary>
        [Option('t', "project-teams", HelpText = "Comma separated teams to be assigned to the project",
            Separator = ',')]
        public ICollection<string> ProjectTeams { get; set; }

        [Option('c', "config-path", HelpText = "Configuration file location")]
        public string ConfigFileLocation { get; set; }

        [Option("save-evidence-path", HelpText = "Path to the file to save evidence results")]
        public string SaveEvidencePath { get; set; }

        [Option('l', "disable-cloud-analysis", HelpText = "Disables the evidence analysis in cloud")]
        public bool DisableEvidenceCloudAnalysis { get; set; }

        /// <summary>
        /// Nullable, so an absent --python-version stays null and can be told apart from any value
        /// actually given.
        /// </summary>
        [Option("python-version", Required = false, HelpText = "Python version used to scan (V2 or V3)")]
        public PythonVersion? PythonVersion { get; set; }

        /// <summary>
        /// Default = false only states explicitly what a bool switch already gets when it is not
        /// given.
        /// </summary>
        [Option('i', "ignore-dev-dependencies", Default = false, Required = false,
            HelpText = "If set, dev dependencies won't be listed")]
        public bool IgnoreDevDependencies { get; set; }

        /// <summary>
        /// The Default list applies only when the flag is absent. Passing --extract-archives jar
        /// replaces the list with just jar rather than adding jar to zip, ear and war.
        /// </summary>
        [Option("extract-archives", Separator = ',', Default = new[] {"zip", "ear", "war"}, HelpText =
            "Comma separated archives extensions to be extracted")]
        public ICollection<string> ExtractArchives { get; set; }

        /// <summary>
        /// Defaults to 1 when --extract-depth is not passed.
        /// </summary>
        [Option("extract-depth", Default = 1, HelpText = "Extraction depth level")]
        public int ExtractDepth { get; set; }

        [Option("no-upload-manifest", HelpText = "If set, manifest files won't be uploaded")]
        public bool NoUploadManifest { get; set; }

        /// <summary>
        /// The five SAST options that follow have long names only, with no one-letter form, and
        /// none of them is required.
        /// </summary>
        [Option("cxuser", Required = false, HelpText = "SAST Authentication server username")]
        public string SastUserName { get; set; }

        [Option("cxpassword", Required = false, HelpText = "SAST Authentication server password")]
        public string SastPassword { get; set; }

        [Option("cxprojectid", Required = false, HelpText = "Id of the SAST project to use")]
        public string SastProjectId { get; set; }

        [Option("cxprojectname", Required = false, HelpText = "Name of the SAST project to use")]
        public string SastProjectName { get; set; }

        [Option("cxserver", Required = false, HelpText = "URL of the SAST server endpoint")]
        public string SastServer { get; set; }

        /// <summary>
        /// Each package-manager parameters option is taken as one string with no Separator, so
        /// spaces and commas inside a quoted value stay together.
        /// </summary>
        [Option("bower-parameters", Required = false,
            HelpText = "Parameters to be passed to bower package manager directly")]
        public string BowerAdditionalParameters { get; set; }

        [Option("composer-parameters", Required = false,
            HelpText = "Parameters to be passed to composer package manager directly")]
        public string ComposerAdditionalParameters { get; set; }

        [Option("gradle-parameters", Required = false,
            HelpText = "Parameters to be passed to gradle package manager directly")]
        public string GradleAdditionalParameters { get; set; }

        /// <summary>
        /// Unlike the parameter strings, the Gradle scope and module lists set Separator = ',' and
        /// arrive as separate items.
        /// </summary>
        [Option("gradle-dev-scopes", Required = false,
            HelpText = "Gradle user defined dev dependencies scopes", Separator = ',')]
        public ICollection<string> GradleDevDependenciesScopes { get; set; }

        [Option("gradle-include-scopes", Required = false,
            HelpText = "Gradle dependencies included scopes", Separator = ',')]
        public ICollection<string> GradleIncludeScopes { get; set; }

        [Option("gradle-exclude-scopes", Required = false,
            HelpText = "Gradle dependencies excluded scopes", Separator = ',')]
        public ICollection<string> GradleExcludedScopes { get; set; }

        [Option("gradle-ignore-modules", Required = false,
            HelpText = "Gradle excluded project submodules", Separator = ',')]
        public ICollection<string> GradleModulesToIgnore { get; set; }


        [Option("lerna-parameters", Required = false,
            HelpText = "Parameters to be passed to lerna package manager directly")]
        public string LernaAdditionalParameters { get; set; }

        [Option("maven-parameters", Required = false,
            HelpText = "Parameters to be passed to maven package manager directly")]
        public string MavenAdditionalParameters { get; set; }

        [Option("npm-parameters", Required = false,
            HelpText = "Parameters to be passed to npm package manager directly")]
        public string NpmAdditionalParameters { get; set; }

        [Option("nuget-parameters", Required = false,
            HelpText = "Parameters to be passed to nuget package manager directly")]
        public string NugetAdditionalParameters { get; set; }

        [Option("pip-parameters", Required = false,
            HelpText = "Parameters to be passed to pip package manager directly")]
        public string PipAdditionalParameters { get; set; }

        [Option("sbt-parameters", Required = false,
            HelpText = "Parameters to be passed to sbt package manager directly")]
        public string SbtAdditionalParameters { get; set; }

        [Option("yarn-parameters", Required = false,
            HelpText = "Parameters to be passed to yarn package manager directly")]
        public string YarnAdditionalParameters { get; set; }
    }
}
