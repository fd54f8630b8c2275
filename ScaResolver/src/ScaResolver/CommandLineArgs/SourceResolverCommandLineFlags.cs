/*
 * Declares the options that folder-scanning verbs add to the common flags, using the
 * CommandLineParser attributes; the parser fills these properties from the command line before
 * anything reads them. An option that is left out keeps null or its declared Default. Options with
 * Separator ',' turn one comma-joined argument into a collection.
 */
using System.Collections.Generic;
using CommandLine;
using Peldera.SourceResolver;

namespace ScaResolver.CommandLineArgs
{
    /// <summary>
    /// Options of the verbs that scan a folder, read by HandleSourceResolverParsedFlags.
    /// </summary>
    public abstract class SourceResolverCommandLineFlags : CommonCommandLineFlags
    {
        /// <summary>
        /// Required = true makes the parser reject a command line without -s, so ScanPath is set
        /// after any successful parse.
        /// </summary>
        [Option('s', "scan-path", HelpText = "Target directory to scan", Required = true)]
        public string ScanPath { get; set; }

        /// <summary>
        /// Unlike the Separator options, this stays one comma-joined string, so whatever reads it
        /// must split it.
        /// </summary>
        [Option('e', "excludes", HelpText = "File pattern to exclude from scan (comma separated)")]
        public string ExcludePatterns { get; set; }

        /// <summary>
        /// The type is nullable, so leaving the option out gives null rather than the enum's first
        /// member. A given value is matched against PythonVersion's members.
        /// </summary>
        [Option("python-version", HelpText = "Python version used to scan (V2 or V3)", Required = false)]
        public PythonVersion? PythonVersion { get; set; }

        [Option('i', "ignore-dev-dependencies", HelpText = "If set, dev dependencies won't be listed", Required = false, Default = false)]
        public bool IgnoreDevDependencies { get; set; }

        /// <summary>
        /// "--extract-archives zip,jar" yields two entries. Giving the option at all replaces the
        /// default zip, ear and war list rather than adding to it.
        /// </summary>
        [Option("extract-archives", HelpText = "Comma separated archives extensions to be extracted", Separator = ',', Default = new[] { "zip", "ear", "war" })]
        public ICollection<string> ExtractArchives { get; set; }

        /// <summary>
        /// Defaults to 1 when absent. No range is checked here, so zero or negative values come
        /// through unchanged.
        /// </summary>
        [Option("extract-depth", HelpText = "Extraction depth level", Default = 1)]
        public int ExtractDepth { get; set; }

        /// <summary>
        /// This and the other package manager "parameters" options are each a single string, spaces
        /// included. Several arguments therefore have to be quoted as one on the command line.
        /// </summary>
        [Option("bower-parameters", HelpText = "Parameters to be passed to bower package manager directly", Required = false)]
        public string BowerAdditionalParameters { get; set; }

        [Option("composer-parameters", HelpText = "Parameters to be passed to composer package manager directly", Required = false)]
        public string ComposerAdditionalParameters { get; set; }

        [Option("gradle-parameters", HelpText = "Parameters to be passed to gradle package manager directly", Required = false)]
        public string GradleAdditionalParameters { get; set; }

        /// <summary>
        /// Split on commas like extract-archives. With no Default, an absent option leaves the
        /// collection empty or null, not a preset list.
        /// </summary>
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

        [Option("ivy-parameters", HelpText = "Parameters to be passed to ivy package manager directly", Required = false)]
        public string IvyAdditionalParameters { get; set; }

        [Option("cocoapods-parameters", HelpText = "Parameters to be passed to cocoapods package manager directly", Required = false)]
        public string CocoaPodsAdditionalParameters { get; set; }

        [Option("gradle-plugin-scopes", HelpText = "Gradle user defined plugin dependencies scopes", Required = false, Separator = ',')]
        public ICollection<string> GradlePluginDependenciesScopes { get; set; }

        [Option("gradle-include-modules", HelpText = "Gradle included project submodules", Required = false, Separator = ',')]
        public ICollection<string> GradleModulesToInclude { get; set; }

        /// <summary>
        /// Each comma-separated entry is one proxy, such as https:HOSTNAME:PORT@USERNAME:PASSWORD.
        /// Because entries are split on commas, a comma inside a credential would start a new
        /// entry.
        /// </summary>
        [Option("proxies", HelpText = "Comma separated proxies: http:HOSTNAME:PORT and/or https:HOSTNAME:PORT, each optionally followed by @USERNAME:PASSWORD", Required = false, Separator = ',')]
        public ICollection<string> Proxies { get; set; }
    }
}
