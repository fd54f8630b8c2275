/*
 * Resolves an sbt project's dependency tree by temporarily patching the project so sbt writes
 * dot-format graphs, running sbt twice, then parsing the output. ResolveDependencies snapshots
 * .sbtopts and project/plugins.sbt, appends the dependency-graph plugin, forces ivy on and
 * coursier off, runs dependencyDot and test:dependencyDot, and restores both files in a finally
 * block whether or not sbt fails. A failed run becomes an exception, which is reported as a
 * repository-access failure when the output matches one of the connection patterns. The dot files
 * are then read from target, parsed and deleted, and test dependencies missing from the compile
 * graph are marked as dev dependencies.
 */
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver
{
    public sealed class SbtService : ISbtService, IDependencyService
    {
        private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        private readonly ICommandLineService _commandLineService;
        private readonly IScanArguments _scanArguments;
        private readonly IFileSystem _fileSystem;
        private readonly ISbtProxyBuilder _proxyBuilder;
        private const string SbtVersionCommand = "sbt \"sbtVersion\"";
        private const string SbtDependenciesCommand = "sbt \"dependencyDot\"";
        private const string SbtDependenciesTestCommand = "sbt \"test:dependencyDot\"";
        /// <summary>
        /// Matched line by line and case-insensitively, so any "module not found: x" line counts as
        /// a failure even when sbt exits with code 0.
        /// </summary>
        private const string ModuleNotFoundRegex = "module\\s*not\\s*found:\\s*(?<dep>[^\\n]*)";
        private const string PrivateArtifactoryWindowsTimeoutErrorRegex = @"Connection timed out: connect\)\)? while downloading \s*([^\n\r]*)";
        private const string PrivateArtifactoryLinuxTimeoutErrorRegex = @"Connection\stimed\sout\)\)?\swhile\sdownloading\s*([^\[]*)";
        private const string PrivateArtifactoryConnectionRefusedErrorRegex = @"Connection\srefused\)\)?\swhile\sdownloading\s*([^\[]*)";
        private const string PrivateArtifactoryUsingIvy = "(\"Private\\sRepository\".*)";

        public DependencyType DependencyType => DependencyType.SBT;

        /// <summary>
        /// The parameterless overload always throws; callers must pass the project directory
        /// because the version check runs inside it.
        /// </summary>
        public bool IsInstalled() => throw new NotImplementedException("Please enter projectDirectory argument");

        public bool IsInstalled(string projectDir) => _commandLineService.IsCommandSuccessfullyExecuted(projectDir, SbtVersionCommand);

        /// <summary>
        /// TryMatchRegex tries these in this order and the first match wins, so the timeout
        /// patterns take precedence over the generic private-repository pattern.
        /// </summary>
        private readonly string[] _regexPatterns = new string[]
        {
            PrivateArtifactoryWindowsTimeoutErrorRegex,
            PrivateArtifactoryLinuxTimeoutErrorRegex,
            PrivateArtifactoryConnectionRefusedErrorRegex,
            PrivateArtifactoryUsingIvy
        };

        public SbtService(ICommandLineService commandLineService, IScanArguments scanArguments, IFileSystem fileSystem,
            ISbtProxyBuilder proxyBuilder)
        {
            _commandLineService = commandLineService;
            _scanArguments = scanArguments;
            _fileSystem = fileSystem;
            _proxyBuilder = proxyBuilder;
        }

        public DependencyServiceResolutionResult<SbtTextTreeRow> ResolveDependencies(string fullFilePath)
        {
            // When no SBT entry exists, additionalParameters stays null, and the string
            // concatenation in ExecuteCommand then treats it as empty.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.SBT,
                out var additionalParameters);
            string dirPath = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
            string sbtOptsFilePath = Path.Combine(dirPath, ".sbtopts");
            string pluginsFilePath = Path.Combine(dirPath, "project", "plugins.sbt");
            // These snapshots are taken before anything is modified; the finally block writes them
            // back, or deletes the file when the snapshot is empty.
            string sbtOptsContent = _fileSystem.ReadFile(sbtOptsFilePath);
            string pluginsFileContent = _fileSystem.ReadFile(pluginsFilePath);
            string proxiesParameters = _proxyBuilder.GetProxy(_scanArguments.Proxies);

            try
            {
                // Both files must be patched before either sbt run, since sbt reads the plugin and
                // the ivy settings at startup.
                AddDependencyGraphPlugin(pluginsFilePath);
                CreateFileSbtOpts(sbtOptsFilePath, sbtOptsContent);

                ExecuteCommand(dirPath, SbtDependenciesCommand, additionalParameters, proxiesParameters);
                ExecuteCommand(dirPath, SbtDependenciesTestCommand, additionalParameters, proxiesParameters);
            }
            finally
            {
                // Runs even when a command throws, so the project is left as it was before the
                // scan.
                RestorePreviousContent(sbtOptsFilePath, sbtOptsContent);
                RestorePreviousContent(pluginsFilePath, pluginsFileContent);
            }

            // The graphs are read only after the project files are restored; the dot files stay in
            // target until GenerateSbtTextTree deletes them.
            return GenerateSbtTextTree(dirPath);
        }

        private void ExecuteCommand(string dirPath, string sbtCommand, string additionalParameters,
            string proxiesParameters)
        {
            // With no extra arguments and no proxy this gives `sbt "dependencyDot"` followed by
            // two spaces, which the shell ignores.
            string sbtCommandWithParameters = sbtCommand + " " + additionalParameters + " " + proxiesParameters;
            var result = _commandLineService.ExecuteCommand(dirPath, sbtCommandWithParameters, true);
            // Either a non-zero exit code or an unresolved-module line in the output fails the
            // run.
            if (result.ExitCode != 0 || HasUnresolvedDependencies(result.Output))
            {
                throw ParseInstallDependenciesError(result, dirPath, sbtCommand);
            }
        }

        private bool HasUnresolvedDependencies(string output)
        {
            Match errorRegexResult = Regex.Match(output, ModuleNotFoundRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);

            return errorRegexResult.Success;
        }

        private DependencyServiceResolutionResult<SbtTextTreeRow> GenerateSbtTextTree(string dirPath)
        {
            string targetCompileFile = Path.Combine(dirPath, "target", "dependencies-compile.dot");
            string targetTestFile = Path.Combine(dirPath, "target", "dependencies-test.dot");
            try
            {
                string compileContent = _fileSystem.ReadFile(targetCompileFile);
                string testContent = _fileSystem.ReadFile(targetTestFile);
                var compileResult = SbtTextTreeRow.Parse(compileContent);
                var testResult = SbtTextTreeRow.Parse(testContent);
                // Marks test-graph rows as dev dependencies in place before the test result is
                // returned.
                SetDevDependencies(testResult.Dependencies, compileResult.Dependencies);
                // The test result is returned as the whole tree, with compile-only membership
                // expressed only through the dev flag on the remaining rows.
                return testResult;
            }
            finally
            {
                // Both dot files are deleted whether parsing succeeds or throws.
                DeleteFile(targetCompileFile);
                DeleteFile(targetTestFile);
            }
        }

        private void SetDevDependencies(IEnumerable<SbtTextTreeRow> testDependencies,
            IEnumerable<SbtTextTreeRow> compileDependencies)
        {
            foreach (var dependency in testDependencies)
            {
                // A test dependency that has any compile entry equal to it under Compare keeps its
                // normal status; otherwise it is set as a dev dependency.
                bool isExists = compileDependencies.Any(elem => elem.Compare(dependency));
                if (!isExists)
                {
                    dependency.SetAsDevDependency();
                }
            }
        }

        private void RestorePreviousContent(string fileName, string previousContent)
        {
            // An empty or missing snapshot means the file had no content before the scan, so it is
            // removed rather than written back empty.
            if (string.IsNullOrEmpty(previousContent))
            {
                DeleteFile(fileName);
                return;
            }

            _fileSystem.WriteFile(fileName, previousContent);
        }

        private void CreateFileSbtOpts(string fileName, string contentSbtOpts)
        {
            // Creating and writing to the sbtopts file
            string actualContent = contentSbtOpts;
            // CreateText truncates the file, so the output is rebuilt from the snapshot taken in
            // ResolveDependencies and not from the file on disk.
            var sw = File.CreateText(fileName);

            // The file already exists. That means we have to update the values in the existing file.
            if (actualContent.Contains("Dsbt.ivy=false") || actualContent.Contains("Dsbt.coursier=true"))
            {
                // Changing value for Dsbt.ivy True
                actualContent = actualContent.Replace("-Dsbt.ivy=false", "-Dsbt.ivy=true");
                // Changing value for Dsbt.coursier False
                actualContent = actualContent.Replace("-Dsbt.coursier=true", "-Dsbt.coursier=false");
                sw.Write(actualContent);
            }
            else
            {
                // Any previous content is kept, and the new values are written after it.
                if (!string.IsNullOrEmpty(contentSbtOpts)) sw.WriteLine(contentSbtOpts.TrimEnd());
                sw.WriteLine("-Dsbt.ivy=true");
                sw.WriteLine("-Dsbt.coursier=false");
            }


            sw.Close();
        }

        /// <summary>
        /// Places the dependency graph plugin in the project/plugins.sbt file.
        /// </summary>
        /// <param name="pluginsFilePath"></param>
        private void AddDependencyGraphPlugin(string pluginsFilePath)
        {
            var pluginsFile = new FileInfo(pluginsFilePath);

            //If the directory does not exist yet, create it!
            if (!pluginsFile.Exists)
            {
                // Creates the project folder so the append below can create plugins.sbt inside it.
                pluginsFile.Directory?.Create();
            }

            // Appends without checking for an existing entry; the snapshot restore in
            // ResolveDependencies removes the added line afterwards.
            File.AppendAllText(pluginsFile.FullName, Environment.NewLine + "addSbtPlugin(\"net.virtual-void\" % \"sbt-dependency-graph\" % \"0.10.0-RC1\")");
        }

        /// <summary>
        /// Delete a file
        /// </summary>
        /// <param name="filePath">path to file</param>
        private void DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so a failed delete inside a finally block
                // does not replace the method's result or its pending exception.
                Logger.Error($"Failed to delete the file {filePath} due to an error", e);
            }
        }

        private Exception ParseInstallDependenciesError(ProcessOutput processOutput, string dirPath, string command)
        {
            var message = $"Failed to compile sbt at {dirPath}";
            // Only the standard output is searched; the error stream is passed to the exception
            // unchanged.
            var errorMessage = TryMatchRegex(processOutput.Output);

            if (!errorMessage.HasValue)
            {
                return new InstallDependenciesFailureException(message, ResolvingModuleType.Sbt, command, processOutput.Error, processOutput.Output);
            }

            // Group 1 is the first capture group of whichever pattern matched, e.g. "Connection
            // refused)) while downloading lib.jar" yields "Can't access artifactory: lib.jar.".
            var unauthorizedDependencies = errorMessage.Value.Groups[1].Captures
                .Select(x => $"Can't access artifactory: {x.Value.Trim()}.");

            return new PrivateArtifactoryInaccessibleException($"{message} {Environment.NewLine} {string.Join(Environment.NewLine, unauthorizedDependencies)}",
                    ResolvingModuleType.Sbt, command, processOutput.Error, processOutput.Output);
        }

        private Maybe<Match> TryMatchRegex(string text)
        {
            foreach (var regex in _regexPatterns)
            {
                // Each pattern is matched without options, so unlike the module-not-found check
                // these matches are case-sensitive.
                var rgxResult = Regex.Match(text, regex);

                if (rgxResult.Success)
                {
                    return Maybe<Match>.Set(rgxResult);
                }
            }

            return Maybe<Match>.None;
        }
    }
}
