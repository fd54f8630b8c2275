/*
 * Holds the commands, file names and context keys shared by the CocoaPods activator and analyzer.
 * It also builds the command arguments and the install-failure exception. BuildArgs runs pod
 * install in the manifest's directory, while BuildDummyArgs only lists Podfile.lock, using a
 * command chosen by operating system. Both write to the same output file in the working directory
 * and request all output. CocoaPodsLockfile is a prefix that the activator and the analyzer both
 * join with the manifest path, so a supplied lock file is found for the right manifest.
 */
using System;
using System.IO;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver
{
    public static class CocoaPodsResolution
    {
        public const string CocoaPodsResolutionScope = "CocoaPodsResolution";
        public const string DummyCommand = "ls Podfile.lock";
        public const string DummyCommandWindows = "dir Podfile.lock";
        /// <summary>
        /// {0} receives the extra COCOAPODS arguments. A null value formats as nothing, leaving a
        /// trailing space after --allow-root.
        /// </summary>
        public const string InstallCommand = "pod install --allow-root {0}";
        private const string CocoaPodsOutputFile = "cocoapods_output.txt";
        public const string CheckInstalled = "pod --version --allow-root";

        public static readonly string CocoaPodsLockfile = "CocoaPodsResolution_LOCKFILE";
        public static readonly string ManifestFileContextKey = "CocoaPodsResolution_MANIFEST_FILE";

        /// <summary>
        /// Empty marker type, used as the type argument of DependencyCommandArguments and
        /// DependencyCommandOutput to tie them to CocoaPods.
        /// </summary>
        public abstract class CocoaPodsCli
        {
        }

        public static DependencyCommandArguments<TServiceMarker> BuildArgs<TServiceMarker>(string workingDirectory,
            string manifestFile, string additionalArguments)
        {
            // Example: working directory /p/ios gives /p/ios/cocoapods_output.txt, which is the
            // file the activator's cleanup deletes.
            var outputFilePath = Path.Combine(workingDirectory, CocoaPodsOutputFile);

            return new DependencyCommandArguments<TServiceMarker>(workingDirectory,
                   string.Format(InstallCommand, additionalArguments), outputFilePath, manifestFile)
            { RetrieveAllOutput = true };
        }

        public static DependencyCommandArguments<TServiceMarker> BuildDummyArgs<TServiceMarker>(string workingDirectory,
            string manifestFile)
        {
            var outputFilePath = Path.Combine(workingDirectory, CocoaPodsOutputFile);
            // Only the command text differs from BuildArgs. No extra arguments are passed, since
            // nothing is installed.
            var listLockFileCommand = System.OperatingSystem.IsWindows() ? DummyCommandWindows : DummyCommand;

            return new DependencyCommandArguments<TServiceMarker>(workingDirectory,
                listLockFileCommand, outputFilePath, manifestFile)
            { RetrieveAllOutput = true };
        }

        /// <summary>
        /// Returns the exception rather than throwing it; the analyzer throws it. The message
        /// carries the formatted command: extra arguments --repo-update give "Failed to run pod
        /// install --allow-root --repo-update command". The call also records a fixed diagnostic
        /// value in the given scope.
        /// </summary>
        internal static Exception InstallPodsCommandError(string processOutput, string processError,
            IScanMetadataCollectionScope diagnosticsScope, string additionalArguments)
        {
            var command = string.Format(InstallCommand, additionalArguments);
            var message = $"Failed to run {command} command";
            diagnosticsScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");

            return new InstallDependenciesFailureException(message, ResolvingModuleType.CocoaPods,
                InstallCommand, processError, processOutput);
        }
    }
}
