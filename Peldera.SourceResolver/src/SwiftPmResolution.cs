/*
 * Helpers for resolving Swift packages: the command line and its output file, checks that the
 * manifest and the folders its targets name exist, a scratch folder per scan, and cleanup of
 * command output before JSON parsing. The nested SwiftPmCli type has no members and serves as the
 * type argument that tags this resolver's command outputs.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using MoreLinq;

namespace Peldera.SourceResolver
{
    public static class SwiftPmResolution
    {
        public const string SwiftDependencyResolutionScope = "SwiftPmDependencyResolution";

        private const string DevelopmentScopeName = "test";

        private const string LocalRepositoryPathKey = "SwiftPmResolution_LOCAL_REPOSITORY";
        public static readonly string ManifestFileContextKey = "SwiftPmResolution_MANIFEST_FILE";
        private const string SwiftPmDependencyTreeOutputFile = "dependency_tree.json";
        private const string TargetPattern = "(?<=.target\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+";
        private const string TargetTestPattern = "(?<=.testTarget\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+";
        private const string CleanPattern = "(?=(Fetching|Cloning|Resolving)).*";
        private static readonly Regex RegexTarget = new Regex("(?<=.target\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+", RegexOptions.Compiled | RegexOptions.Multiline);
        private static readonly Regex RegexTargetTest = new Regex("(?<=.testTarget\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+", RegexOptions.Compiled | RegexOptions.Multiline);
        private static readonly Regex RegexClean = new Regex("(?=(Fetching|Cloning|Resolving)).*", RegexOptions.Compiled | RegexOptions.Multiline);
        private const string SwiftPmDependencyTreeCommandFormat = "swift package show-dependencies --format json";

        /// <summary>
        /// Compares with the "test" scope ignoring case, so "Test" and "TEST" also count as
        /// development.
        /// </summary>
        public static bool IsDevelopmentScope(this string scope) => DevelopmentScopeName.Equals(scope, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// The folder is created once per scan context and cached under LocalRepositoryPathKey; it
        /// sits under the project path and is named "swift-pm-" plus a random file name without its
        /// extension.
        /// </summary>
        public static DisposableFolder GetOrAddLocalRepository(this IScanContext @this, IExtendedLogger logger) => @this.GetOrAddContextValue(LocalRepositoryPathKey, () => new DisposableFolder(Path.Combine(@this.ProjectPath, "swift-pm-" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName())), logger));
        public const string CheckInstalled = "swift package --version";

        internal static DependencyCommandArguments<TServiceMarker> BuildArgs<TServiceMarker>(string workingDirectory, string manifestFile)
        {
            var outputFilePath = Path.Combine(workingDirectory, SwiftPmDependencyTreeOutputFile);
            // The output file path is dependency_tree.json inside the working directory.
            return new DependencyCommandArguments<TServiceMarker>(workingDirectory, SwiftPmDependencyTreeCommandFormat, outputFilePath, manifestFile)
            {
                RetrieveAllOutput = true
            };
        }

        public static void CheckFolders(string projectDirectory, string manifestFile)
        {
            var filePath = Path.Combine(projectDirectory, manifestFile);
            if (!File.Exists(filePath))
            {
                throw new PrerequisiteException("The necessary manifest file does not exist", ResolvingModuleType.SwiftPm, DependencyResolverStatus.PrerequisiteFailed);
            }

            using var reader = new StreamReader(filePath);
            var output = reader.ReadToEnd();
            // Each match starts at the opening quote of a target name, which TrimStart removes;
            // for .target(name: "Core" the folder checked is Sources/Core, and test targets are
            // checked under Tests. The first missing folder throws.
            RegexTarget.Matches(output).ForEach(x
                => CheckPremisses(Path.Combine(projectDirectory, "Sources", x.Value.TrimStart('\n', '\r', '"'))));
            RegexTargetTest.Matches(output).ForEach(x
                => CheckPremisses(Path.Combine(projectDirectory, "Tests", x.Value.TrimStart('\n', '\r', '"'))));
        }

        private static void CheckPremisses(string pathFolder)
        {
            if (!Directory.Exists(pathFolder))
            {
                throw new PrerequisiteException("The necessary folder " + pathFolder + " does not exist", ResolvingModuleType.SwiftPm, DependencyResolverStatus.PrerequisiteFailed);
            }
        }

        internal static Exception ParseBuildCommandError(string processOutput, string processError, IScanMetadataCollectionScope diagnosticsScope)
        {
            const string exceptionMessage = "Failed to run swift package show-dependencies --format json command";
            // The diagnostic is recorded here, but the exception is only returned; the caller
            // throws it.
            diagnosticsScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
            
            return new InstallDependenciesFailureException(
                message: exceptionMessage,
                ResolvingModuleType.SwiftPm,
                command: SwiftPmDependencyTreeCommandFormat,
                processError,
                processOutput);
        }

        public static string CleanContent(string content)
        {
            // In multiline mode '.' stops at line ends, so each run from Fetching, Cloning or
            // Resolving to the end of its line is removed; "Fetching x\n{...}" becomes "{...}"
            // after Trim.
            return RegexClean.Replace(content, string.Empty).Trim();
        }

        public abstract class SwiftPmCli
        {
            protected SwiftPmCli() { }
        }

    }
}
