using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Runs npm (or whatever NpmPath is set to) to create the lock file, install and list the
    /// dependency tree. Package scripts are never run. Proxies are not handled here: the resolver
    /// writes them into the project's .npmrc.
    /// </summary>
    public sealed class NpmService : INpmService
    {
        private static IExtendedLogger Logger { get; } = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        private const string DefaultNpmPath = "npm";

        /// <summary>
        /// In the command formats {0} is the npm executable and {1} the options: the config file
        /// and the additional npm parameters.
        /// </summary>
        private const string DefaultInstallDependenciesCommandFormat = "{0} install --ignore-scripts --no-audit --no-fund {1}";
        private const string DefaultCommandToCreatePackageLockFileFormat = "{0} install --package-lock-only --ignore-scripts --no-audit --no-fund {1}";

        /// <summary>
        /// --long adds the dev flag of each package; {1} is --package-lock-only or nothing.
        /// </summary>
        private const string ListDependenciesCommandFormat = "{0} ls --all --json --long {1}";
        private const string PackageLockConfigCommandFormat = "{0} config get package-lock";
        private const string VersionCommandFormat = "{0} --version";
        private const string UserConfigOption = "--userconfig";
        private const string PackageLockOnlyOption = "--package-lock-only";

        /// <summary>
        /// Exit codes of a shell that could not find the command (bash, cmd) or of a process that
        /// could not start.
        /// </summary>
        private static readonly int[] CommandNotFoundExitCodes = { 127, 9009, -1 };

        /// <summary>
        /// npm error codes that mean the registry refused or could not be reached, e.g.
        /// "npm error code E401" (npm 10+) or "npm ERR! code ENOTFOUND" (older npm).
        /// </summary>
        private const string RegistryInaccessibleErrorRegex =
            @"^npm (?:ERR!|error) code (E401|E403|ECONNREFUSED|ENOTFOUND|ETIMEDOUT|EAI_AGAIN|ECONNRESET)\b";

        /// <summary>
        /// The address in e.g. "request to http://registry.example.com/ms failed" or
        /// "403 Forbidden - GET http://registry.example.com/ms".
        /// </summary>
        private const string RegistryAddressRegex = @"(?:request to|GET) (https?://\S+)";

        private readonly ICommandLineService _commandLineService;
        private readonly IScanArguments _scanArguments;
        private readonly IFileSystem _fileSystem;

        public NpmService(ICommandLineService commandLineService, IScanArguments scanArguments, IFileSystem fileSystem)
        {
            _commandLineService = commandLineService;
            _scanArguments = scanArguments;
            _fileSystem = fileSystem;
            NpmPath = DefaultNpmPath;
            NpmInstallDependenciesCommandFormat = DefaultInstallDependenciesCommandFormat;
            NpmCommandToCreatePackageLockFileFormat = DefaultCommandToCreatePackageLockFileFormat;
        }

        public DependencyType DependencyType => DependencyType.NPM;

        /// <summary>
        /// Points to npm on the PATH by default.
        /// </summary>
        public string NpmPath { get; set; }

        public string NpmInstallDependenciesCommandFormat { get; set; }

        public string NpmCommandToCreatePackageLockFileFormat { get; set; }

        public bool IsInstalled() => _commandLineService.IsCommandSuccessfullyExecuted(string.Format(VersionCommandFormat, NpmExecutable));

        /// <summary>
        /// Copies the path and the command formats, so the clone can be repointed alone.
        /// </summary>
        public INpmService Clone() => new NpmService(_commandLineService, _scanArguments, _fileSystem)
        {
            NpmPath = NpmPath,
            NpmInstallDependenciesCommandFormat = NpmInstallDependenciesCommandFormat,
            NpmCommandToCreatePackageLockFileFormat = NpmCommandToCreatePackageLockFileFormat,
        };

        /// <summary>
        /// Reads npm's package-lock setting as seen from the directory (its .npmrc included). Only
        /// "false" turns it off. A config npm cannot read raises a PrerequisiteException carrying
        /// npm's error text.
        /// </summary>
        public bool GetPackageLockConfigValue(string dirPath)
        {
            Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
            var command = string.Format(PackageLockConfigCommandFormat, NpmExecutable);
            var processOutput = ExecuteNpmCommand(dirPath, command);
            if (processOutput.ExitCode != 0)
            {
                throw new PrerequisiteException(
                    "Failed to read the npm package-lock configuration",
                    ResolvingModuleType.Npm,
                    command,
                    processOutput.Error,
                    processOutput.Output);
            }

            var value = processOutput.Output
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault();
            return !"false".Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates or refreshes package-lock.json without installing. With partial results allowed
        /// a failure is only logged, and the tree is then listed from whatever is there.
        /// </summary>
        public void GeneratePackageLockFile(string dirPath, bool shouldResolvePartialResults, string configFilePath = null)
        {
            Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
            var command = BuildCommand(NpmCommandToCreatePackageLockFileFormat, BuildInstallOptions(configFilePath));
            var processOutput = ExecuteNpmCommand(dirPath, command);
            if (processOutput.ExitCode == 0)
            {
                return;
            }

            if (shouldResolvePartialResults)
            {
                Logger.Warning($"Failed to create the npm lock file in {dirPath}, continuing with partial results",
                    new { command, processOutput.ExitCode, processOutput.Error });
                return;
            }

            throw ParseInstallCommandError(processOutput, command, "Failed to create the npm lock file", DependencyResolverStatus.NpmNotAvailable);
        }

        public void RunInstallCommand(string dirPath, string configFilePath = null)
        {
            Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
            var command = BuildCommand(NpmInstallDependenciesCommandFormat, BuildInstallOptions(configFilePath));
            var processOutput = ExecuteNpmCommand(dirPath, command);
            if (processOutput.ExitCode != 0)
            {
                throw ParseInstallCommandError(processOutput, command, "Failed to install npm dependencies", DependencyResolverStatus.NpmNotAvailable);
            }
        }

        /// <summary>
        /// Lists the tree from the lock (or shrinkwrap) file when there is one, otherwise from
        /// node_modules. npm ls exits non-zero on missing, extraneous or invalid packages but still
        /// prints the tree, which is then used.
        /// </summary>
        public NpmListResult GenerateDependencyTree(string dirPath)
        {
            Ensure.NotNullOrWhitespace(nameof(dirPath), dirPath);
            var command = BuildCommand(ListDependenciesCommandFormat, HasLockFile(dirPath) ? PackageLockOnlyOption : string.Empty);
            var processOutput = ExecuteNpmCommand(dirPath, command);
            var listResult = ParseListOutput(processOutput);
            if (listResult == null)
            {
                throw new BuildDependenciesHierarchyException(
                    "Failed to list npm dependencies",
                    ResolvingModuleType.Npm,
                    command,
                    processOutput.Error,
                    processOutput.Output);
            }

            if (processOutput.ExitCode != 0)
            {
                Logger.Warning($"npm reported problems in the dependency tree of {dirPath}", new { command, processOutput.ExitCode, processOutput.Error });
            }

            return new NpmListResult
            {
                Name = listResult.Name,
                Version = listResult.Version,
                Dependencies = listResult.Dependencies ?? new Dictionary<string, PackageLockDependency>(),
            };
        }

        /// <summary>
        /// Maps a failed npm (or lerna, which prints npm's errors) run to the fitting exception:
        /// tool missing, registry inaccessible, or a plain install failure.
        /// </summary>
        internal static PackageManagerException ParseInstallCommandError(ProcessOutput processOutput, string command, string message, DependencyResolverStatus notAvailableStatus)
        {
            if (CommandNotFoundExitCodes.Contains(processOutput.ExitCode))
            {
                return new PrerequisiteException($"{message}: command not found", ResolvingModuleType.Npm, notAvailableStatus)
                {
                    Command = command,
                    Error = processOutput.Error,
                    Output = processOutput.Output,
                };
            }

            var allOutput = $"{processOutput.Error}\n{processOutput.Output}";
            var registryError = Regex.Match(allOutput, RegistryInaccessibleErrorRegex, RegexOptions.Multiline);
            if (!registryError.Success)
            {
                return new InstallDependenciesFailureException(message, ResolvingModuleType.Npm, command, processOutput.Error, processOutput.Output);
            }

            var addresses = Regex.Matches(allOutput, RegistryAddressRegex)
                .Select(match => $"Can't access address: {match.Groups[1].Value}")
                .Distinct()
                .DefaultIfEmpty($"Can't access the registry ({registryError.Groups[1].Value})");
            return new PrivateArtifactoryInaccessibleException(
                $"{message}{Environment.NewLine}{string.Join(Environment.NewLine, addresses)}",
                ResolvingModuleType.Npm,
                command,
                processOutput.Error,
                processOutput.Output);
        }

        private string NpmExecutable => PathUtil.SanitizeFilePath(NpmPath);

        private string BuildCommand(string format, string options) => string.Format(format, NpmExecutable, options).Trim();

        private string BuildInstallOptions(string configFilePath)
        {
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.NPM, out var additionalParameters);
            var configOption = configFilePath == null ? string.Empty : $"{UserConfigOption} {PathUtil.SanitizeFilePath(configFilePath)}";
            return $"{configOption} {additionalParameters}".Trim();
        }

        private bool HasLockFile(string dirPath) =>
            _fileSystem.FileExists(Path.Combine(dirPath, Npm.LockFileName)) ||
            _fileSystem.FileExists(Path.Combine(dirPath, Npm.ShrinkwrapFileName));

        /// <summary>
        /// Null when the output is no JSON object, or when npm failed and printed only its error.
        /// Members of an unexpected type (the long listing copies package.json fields) are skipped.
        /// </summary>
        private static NpmListJsonResult ParseListOutput(ProcessOutput processOutput)
        {
            JObject json;
            try
            {
                json = JObject.Parse(processOutput.Output ?? string.Empty);
            }
            catch (JsonReaderException)
            {
                return null;
            }

            if (processOutput.ExitCode != 0 && json["name"] == null && json["dependencies"] == null)
            {
                return null;
            }

            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                Error = (_, args) => args.ErrorContext.Handled = true,
            });
            return json.ToObject<NpmListJsonResult>(serializer);
        }

        private ProcessOutput ExecuteNpmCommand(string workingDirectory, string command)
        {
            Logger.Info($"Executing `{command}` in workingDirectory={workingDirectory}");
            return _commandLineService.ExecuteCommand(workingDirectory, command, true);
        }
    }
}
