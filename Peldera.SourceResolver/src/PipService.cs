/*
 * Resolves a Python requirements file into a dependency tree. It creates a throwaway virtual
 * environment under the temp folder, installs a dependency-tree module into it, installs the
 * requirements there and parses the output of the tree command. ResolveDependencies stores the
 * environment name, working folder and environment path in fields, and every later helper and
 * Dispose read them, so it must run first. Proxy settings become environment variables for the
 * install and tree commands. Dispose deletes the environment folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver
{
    /// <summary>
    ///     Python (Pip) Services Class
    /// </summary>
    public sealed class PipService : IPipService
    {
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        private readonly IPipServiceCommandsProvider _commandsProvider;
        private readonly ICommandLineService _commandLineService;
        private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;
        private readonly IScanArguments _scanArguments;
        private readonly IPipProxyBuilder _proxyBuilder;
        private string _workingFolder;
        private string _envName;
        /// <summary>
        /// Null until ResolveDependencies has created the environment; Dispose skips deletion while
        /// it is null.
        /// </summary>
        private string _envFolderPath;
        /// <summary>
        /// Copied once from the scan arguments; true selects the line-by-line install that
        /// tolerates failures of single requirements.
        /// </summary>
        private readonly bool _usePartialResults;
        /// <summary>
        /// Makes Dispose run its cleanup only once.
        /// </summary>
        private bool _isDisposed;

        public PipService(IPipServiceCommandsProvider commandsProvider,
            ICommandLineService commandLineService, IPipExtraArgumentsProvider pipExtraArgumentsProvider,
            IScanArguments scanArguments, IPipProxyBuilder proxyBuilder)
        {
            _commandsProvider = commandsProvider;
            _commandLineService = commandLineService;
            _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
            _scanArguments = scanArguments;
            _usePartialResults = _scanArguments.ShouldResolvePartialResults;
            _proxyBuilder = proxyBuilder;
        }

        /// <summary>
        /// Resolves python dependencies from file in a virtual environment and return a tree of dependencies.
        /// </summary>
        /// <param name="requirementsFilePath"></param>
        /// <param name="scope"></param>
        /// <returns>Tree of packages</returns>
        public DependencyServiceResolutionResult<PipTextTreeRow> ResolveDependencies(string requirementsFilePath, IScanMetadataCollectionScope scope)
        {
            using (var childScope = scope.StartNewScope("PipService"))
            {
                // Null rather than an empty map when no proxies are configured, so commands run
                // with no proxy variables added.
                var proxyEnvVars = _scanArguments.Proxies.IsNullOrEmpty()
                    ? null
                    : _proxyBuilder.GetProxy(_scanArguments.Proxies);

                (_envName, _workingFolder) = CreateVirtualEnv(_commandsProvider, _commandLineService);
                // The environment folder sits directly under the temp folder and is named by the
                // GUID from CreateVirtualEnv, giving <temp>/<guid>; it is recorded here so Dispose
                // can delete it even if a later step throws.
                _envFolderPath = Path.Combine(_workingFolder, _envName);
                // A failure here throws PrerequisiteException before any requirement is installed.
                InstallPipDependencyTreeModule(proxyEnvVars);

                bool isPartialResult = false;
                if (_usePartialResults)
                {
                    // Partial mode installs each requirement separately and reports whether any
                    // failed; it throws only if every attempted line failed.
                    isPartialResult = InstallRequirements(Path.GetFullPath(requirementsFilePath), childScope, proxyEnvVars);
                }
                else
                {
                    // A missing PYTHON entry leaves additionalParameters null, which concatenates
                    // as nothing and leaves only a trailing space.
                    _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.PYTHON,
                        out var additionalParameters);
                    string installCommand = _commandsProvider.BuildInstallRequirementFileCommand(_envName, requirementsFilePath) + " " + additionalParameters;
                    Logger.Info($"Executing `{installCommand}` in _workingFolder={_workingFolder}");
                    // One pip call covers the whole file, and any non-zero exit aborts with the
                    // captured error and output.
                    var processOutput = _commandLineService.ExecuteCommand(_workingFolder, installCommand, true, proxyEnvVars);
                    if (processOutput.ExitCode != 0)
                    {
                        throw new InstallDependenciesFailureException("Failed to install pip dependencies", ResolvingModuleType.Pip,
                            installCommand, processOutput.Error, processOutput.Output);
                    }
                }
                // Runs in both modes; in partial mode the tree reflects only the packages that
                // installed.
                IReadOnlyCollection<PipTextTreeRow> dependencies = ResolveDependencies();
                return new DependencyServiceResolutionResult<PipTextTreeRow>
                {
                    Dependencies = dependencies,
                    IsPartialResult = isPartialResult,
                    ManifestFileRelativePath = requirementsFilePath
                };
            }
        }

        /// <summary>
        /// Creates a virtual environment and returns its name together with the environment's path
        /// </summary>
        /// <param name="commandsProvider"></param>
        /// <param name="commandLineService"></param>
        /// <returns></returns>
        private static (string envName, string envDirPath) CreateVirtualEnv(IPipServiceCommandsProvider commandsProvider,
            ICommandLineService commandLineService)
        {
            // A fresh GUID name keeps repeated runs from sharing an environment folder.
            string envName = Guid.NewGuid().ToString();
            string dirPath = Path.GetTempPath();
            string createVirtualEnvCommand = commandsProvider.BuildCreateVirtualEnvCommand(envName);
            // Unlike the later commands, this one runs without proxy variables; a non-zero exit
            // throws PrerequisiteException.
            ProcessOutput processOutput = commandLineService.ExecuteCommand(dirPath, createVirtualEnvCommand, false);
            if (processOutput.ExitCode != 0)
            {
                throw new PrerequisiteException("Failed to create virtual env.", ResolvingModuleType.Pip,
                    createVirtualEnvCommand, processOutput.Error, processOutput.Output);
            }

            return (envName, dirPath);
        }

        /// <summary>
        /// Resolves the pip dependencies and returns a tree of dependencies
        /// </summary>
        /// <returns>Tree of packages</returns>
        private IReadOnlyCollection<PipTextTreeRow> ResolveDependencies()
        {
            var resolveDependenciesCommand = _commandsProvider.BuildResolveDependenciesCommand(_envName);
            // The returned Output is the text that PipTextTreeRow.Parse turns into rows; a
            // non-zero exit throws BuildDependenciesHierarchyException instead.
            var treeOutput = _commandLineService.ExecuteCommandAndReadOutputFile(_workingFolder, resolveDependenciesCommand);
            if (treeOutput.ExitCode != 0)
            {
                throw new BuildDependenciesHierarchyException("Failed to resolve pip dependency tree", ResolvingModuleType.Pip,
                    resolveDependenciesCommand, treeOutput.Error, treeOutput.Output);
            }
            return PipTextTreeRow.Parse(treeOutput.Output);
        }

        private bool InstallRequirements(string requirementsFilePath, IScanMetadataCollectionScope scope, IDictionary<string, string> proxyEnvVars)
        {
            bool isPartialResult = false;
            // Counts successful installs so that the case where everything failed can be told
            // apart from a partial one.
            int packagesInstalled = 0;
            using (StreamReader file = File.OpenText(requirementsFilePath))
            {
                while (file.Peek() > 0)
                {
                    var line = file.ReadLine()?.Trim();
                    // Blank lines and whole-line comments are skipped before inline comments are
                    // stripped.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                    {
                        //empty line
                        continue;
                    }

                    // For example, 'requests>=2.0  # http client' becomes 'requests>=2.0'.
                    line = RemoveComments(line);

                    if (line.StartsWith("-r"))
                    {
                        // recursive requirements file are not supported and requirements files are scanned recursively by the sca
                        continue;
                    }

                    // Index options are not installed. They update the shared extra-arguments
                    // provider, so they affect only requirement lines that come after them in the
                    // file.
                    if (line.StartsWith("-i") ||
                        line.StartsWith("--index-url") ||
                        line.StartsWith("--extra-index-url"))
                    {
                        _pipExtraArgumentsProvider.UpdateArguments(line);
                        continue;
                    }

                    // Editable '-e' lines pass through unquoted as options; every other line is
                    // quoted so specifiers such as '>=' stay one shell argument, e.g.
                    // requests>=2.0 becomes "requests>=2.0".
                    var requirementId = line.StartsWith("-e") ? line : $"\"{line}\"";

                    var processOutput = ExecutePipCommand(requirementId, _pipExtraArgumentsProvider, proxyEnvVars);
                    if (processOutput.ExitCode == 0)
                    {
                        packagesInstalled++;
                    }
                    else
                    {
                        // A failed line marks the result partial, is logged, and has its error
                        // recorded in the scan scope; the loop then continues.
                        isPartialResult = true;
                        Logger.Warning($"Cannot install the package specified by '{line}' due to an error: {processOutput.Error}");
                        scope.AddDiagnosticStringValue("RequirementLineInstallationError", processOutput.Error);
                    }
                }

                // Records only whether index options were seen, not their values.
                scope.AddDiagnosticBoolValue("IndexUrl", !_pipExtraArgumentsProvider.IndexUrl.IsNullOrEmpty());
                scope.AddDiagnosticBoolValue("ExtraIndexUrl", !_pipExtraArgumentsProvider.ExtraIndexUrl.IsNullOrEmpty());

                // For example, three lines with one failure return true and three lines that all
                // fail throw; a file with no installable lines returns false without installing
                // anything.
                if (isPartialResult && packagesInstalled == 0)
                {
                    throw new InstallDependenciesFailureException("Failed to install pip dependencies", ResolvingModuleType.Pip, string.Empty, string.Empty, string.Empty);
                }

                return isPartialResult;
            }
        }

        private ProcessOutput ExecutePipCommand(string requirementId, IPipExtraArgumentsProvider pipExtraArgumentsProvider, IDictionary<string, string> proxyEnvVars)
        {
            // Re-read for every requirement line.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.PYTHON, out var additionalParameters);

            // The provider supplies the index options collected so far in the file.
            string installCommand = _commandsProvider.BuildInstallRequirementCommand(_envName, requirementId, pipExtraArgumentsProvider) + " " + additionalParameters;
            Logger.Info($"Executing `{installCommand}` in _workingFolder={_workingFolder}");
            return _commandLineService.ExecuteCommand(_workingFolder, installCommand, true, proxyEnvVars);
        }

        private void InstallPipDependencyTreeModule(IDictionary<string, string> proxyEnvVars)
        {
            string installDependencyTreeCommand = _commandsProvider.BuildInstallDependencyTreeCommand(_envName);
            ProcessOutput processOutput = _commandLineService.ExecuteCommand(_workingFolder, installDependencyTreeCommand, true, proxyEnvVars);
            if (processOutput.ExitCode != 0)
            {
                throw new PrerequisiteException("Failed to install pip dependency tree", ResolvingModuleType.Pip,
                    installDependencyTreeCommand, processOutput.Error, processOutput.Output);
            }
        }

        public void Dispose()
        {
            // Repeat calls return at once.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // No environment path was recorded, e.g. ResolveDependencies was never called or
            // failed while creating the environment.
            if (_envFolderPath == null)
            {
                return;
            }

            // Deletion failures are logged and never thrown, so disposing cannot mask an earlier
            // exception.
            try
            {
                if (Directory.Exists(_envFolderPath))
                {
                    var di = new DirectoryInfo(_envFolderPath);
                    di.Delete(recursive: true);
                }
                else
                {
                    Logger.Warning($"Could not remove the '{_envName}' virtualenv. Couldn't find the environment directory {_envFolderPath}");
                }
            }
            catch (Exception e)
            {
                Logger.Warning($"Could not remove the '{_envName}' virtualenv at {_envFolderPath} due to an error.", e);
            }
        }

        public DependencyType DependencyType => DependencyType.PYTHON;

        public bool IsInstalled() => _commandLineService.IsCommandSuccessfullyExecuted(_commandsProvider.BuildInstallationTestCommand());

        /// <summary>
        /// Removes everything from the first whitespace followed by '#' to the end, then trims; a
        /// '#' with no whitespace before it, as in 'a#b', is kept.
        /// </summary>
        private string RemoveComments(string inputValue) => Regex.Replace(inputValue, @"\s#.*", string.Empty).Trim();
    }
}
