/*
 * Restores one project through the command line service with a lock file enabled and turns the
 * lock file left beside the project into a ProjectLockFile. ResolveDependencies picks the lock
 * file path, builds the command with BuildRestoreCommand and runs it. On exit code zero it parses
 * the lock file. On any other exit code it passes the output and any lock file content to
 * HandleRestoreFailure. ParseLockFile rewrites the raw JSON before deserializing it, then regroups
 * the targets under the names that ToLongFrameworkName produces. No state is kept between calls
 * beyond the injected services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.UserManagement;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Restores a project with "dotnet restore --use-lock-file" and reads the lock file the
    /// restore writes beside it. The lock files the restore writes are left beside the projects.
    /// </summary>
    public sealed class NugetService : INugetService
    {
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used when no project-named lock file exists in the project's directory.
        /// </summary>
        private const string DefaultLockFileName = "packages.lock.json";
        /// <summary>
        /// Entries of this type are rewritten as Transitive by ParseLockFile before the JSON is
        /// deserialized.
        /// </summary>
        private const string CentralTransitiveType = "CentralTransitive";
        /// <summary>
        /// Searched for in both standard output and standard error; finding it makes a failed
        /// restore a prerequisite failure.
        /// </summary>
        private const string SdkNotFoundMessage = "A compatible .NET SDK was not found";
        /// <summary>
        /// Shells return 127 when the command itself cannot be found, so this exit code means
        /// dotnet is missing rather than that the restore failed.
        /// </summary>
        private const int CommandNotFoundExitCode = 127;

        /// <summary>
        /// NuGet's audit is left out: it needs the vulnerability feeds and can fail a restore that
        /// treats warnings as errors.
        /// </summary>
        private const string RestoreOptions = "--use-lock-file -p:NuGetAudit=false";

        /// <summary>
        /// A short framework name such as "net8.0", "net472", "netstandard2.0" or
        /// "net8.0-windows".
        /// </summary>
        private static readonly Regex ShortFrameworkPattern =
            new Regex(@"^(?<identifier>[A-Za-z]+)(?<version>\d+(\.\d+)*)?(-.*)?$", RegexOptions.Compiled);

        /// <summary>
        /// Captures codes such as NU1101 from restore output, for diagnostics only.
        /// </summary>
        private static readonly Regex ErrorCodePattern = new Regex(@"error (?<code>NU\d{4})", RegexOptions.Compiled);

        private readonly ICommandLineService _commandLineService;
        private readonly IScanArguments _scanArguments;
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// The user context is accepted for the registrar; the restore runs through the command
        /// line service, which already carries it.
        /// </summary>
        public NugetService(ICommandLineService commandLineService, IUserContext userContext, IScanArguments scanArguments,
            IFileSystem fileSystem)
        {
            _commandLineService = commandLineService;
            _scanArguments = scanArguments;
            _fileSystem = fileSystem;
        }

        public DependencyType DependencyType => DependencyType.NUGET;

        /// <summary>
        /// dotnet counts as installed when "dotnet --version" runs successfully.
        /// </summary>
        public bool IsInstalled() => _commandLineService.IsCommandSuccessfullyExecuted("dotnet --version");

        public Maybe<ProjectLockFile> ResolveDependencies(string fullFilePath, IScanMetadataCollectionScope scope, string nugetConfigPath = null)
        {
            // Throws before any diagnostic scope is opened, so a blank path leaves no scope
            // behind.
            Ensure.NotNullOrWhitespace(nameof(fullFilePath), fullFilePath);

            using (var childScope = scope.StartNewScope(nameof(NugetService)))
            {
                // An absolute path keeps the restore and the lock file lookup independent of the
                // process's current directory.
                var projectFilePath = Path.GetFullPath(fullFilePath);
                var projectDirectory = Path.GetDirectoryName(projectFilePath) ?? Directory.GetCurrentDirectory();
                // The path is chosen before the restore runs, so the project-named file is used
                // only if it already existed then.
                var lockFilePath = GetLockFilePath(projectFilePath);
                childScope.AddDiagnosticBoolValue("nugetConfigFile", !string.IsNullOrEmpty(nugetConfigPath));
                // Recorded before the restore, so it tells whether a lock file existed beforehand,
                // not whether one was written.
                childScope.AddDiagnosticBoolValue("existingLockFile", _fileSystem.FileExists(lockFilePath));

                var command = BuildRestoreCommand(projectFilePath, nugetConfigPath);
                Logger.Info($"Executing `{command}` in workingDirectory={projectDirectory}");
                var processOutput = _commandLineService.ExecuteCommand(projectDirectory, command, true);
                // The lock file is read whatever the exit code, because HandleRestoreFailure may
                // use a file that a failed restore still wrote.
                var lockFileContent = _fileSystem.FileExists(lockFilePath) ? _fileSystem.ReadFile(lockFilePath) : null;

                childScope.AddDiagnosticNumericValue("restoreExitCode", processOutput.ExitCode);
                childScope.AddDiagnosticBoolValue("lockFileRead", !string.IsNullOrWhiteSpace(lockFileContent));

                if (processOutput.ExitCode == 0)
                {
                    // A successful restore without a lock file yields None rather than an
                    // exception.
                    if (string.IsNullOrWhiteSpace(lockFileContent))
                    {
                        Logger.Warning($"The restore of {projectFilePath} wrote no lock file at {lockFilePath}");
                        return Maybe<ProjectLockFile>.None;
                    }

                    return Maybe<ProjectLockFile>.Set(ParseLockFile(lockFileContent));
                }

                // HandleRestoreFailure either throws or returns a partial lock file; it never
                // returns None.
                return HandleRestoreFailure(childScope, command, processOutput, lockFileContent);
            }
        }

        private string BuildRestoreCommand(string projectFilePath, string nugetConfigPath)
        {
            // For example, on Linux: dotnet restore '/src/App/App.csproj' --use-lock-file
            // -p:NuGetAudit=false.
            var command = $"dotnet restore {Quote(projectFilePath)} {RestoreOptions}";
            if (!string.IsNullOrWhiteSpace(nugetConfigPath))
            {
                // Made absolute because the command runs in the project directory, where a
                // relative path would resolve differently.
                command += $" --configfile {Quote(Path.GetFullPath(nugetConfigPath))}";
            }

            string additionalParameters = null;
            // A missing argument dictionary or a missing NUGET key leaves additionalParameters
            // null, so the command is returned unchanged.
            _scanArguments.AdditionalScanArguments?.TryGetValue(DependencyType.NUGET, out additionalParameters);
            return string.IsNullOrWhiteSpace(additionalParameters) ? command : $"{command} {additionalParameters.Trim()}";
        }

        /// <summary>
        /// A missing dotnet or SDK is a prerequisite failure. Otherwise, when partial results are
        /// wanted, a lock file the failed restore still wrote is returned as a partial result.
        /// </summary>
        private Maybe<ProjectLockFile> HandleRestoreFailure(IScanMetadataCollectionScope scope, string command,
            ProcessOutput processOutput, string lockFileContent)
        {
            var output = processOutput.Output ?? string.Empty;
            var error = processOutput.Error ?? string.Empty;
            // Trimmed standard output lines containing ": error ", joined; they serve as the error
            // text when standard error is empty.
            var errorLines = string.Join(Environment.NewLine, output
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Contains(": error ", StringComparison.Ordinal)));
            // Two NU1101 lines and one NU1301 line give "NU1101,NU1301".
            var errorCodes = ErrorCodePattern.Matches(output).Select(match => match.Groups["code"].Value).Distinct().ToList();
            if (errorCodes.Count > 0)
            {
                scope.AddDiagnosticStringValue("restoreErrorCodes", string.Join(",", errorCodes));
            }

            var errorText = string.IsNullOrWhiteSpace(error) ? errorLines : error;
            // This check runs before the partial-result check, so a missing SDK throws even when a
            // lock file exists.
            if (processOutput.ExitCode == CommandNotFoundExitCode || processOutput.ExitCode < 0 ||
                output.Contains(SdkNotFoundMessage, StringComparison.Ordinal) ||
                error.Contains(SdkNotFoundMessage, StringComparison.Ordinal))
            {
                throw new PrerequisiteException("The .NET SDK needed to restore the project is not available",
                    ResolvingModuleType.Nuget, DependencyResolverStatus.NugetNotAvailable)
                {
                    Command = command,
                    Error = errorText,
                    Output = output
                };
            }

            // A partial result needs the scan option set and a non-blank lock file; its status is
            // then overwritten with PartialResults.
            if (_scanArguments.ShouldResolvePartialResults && !string.IsNullOrWhiteSpace(lockFileContent))
            {
                Logger.Warning($"The NuGet restore failed; using the lock file it wrote as a partial result: {errorLines}");
                scope.AddDiagnosticBoolValue("partialLockFile", true);
                var lockFile = ParseLockFile(lockFileContent);
                lockFile.DependencyResolverStatus = DependencyResolverStatus.PartialResults;
                return Maybe<ProjectLockFile>.Set(lockFile);
            }

            // Reached when the option is off or no lock file was written.
            throw new InstallDependenciesFailureException("Failed to restore NuGet dependencies", ResolvingModuleType.Nuget,
                command, errorText, output);
        }

        /// <summary>
        /// NuGet uses "packages.&lt;project name&gt;.lock.json" when it exists, otherwise
        /// "packages.lock.json", in the project's directory.
        /// </summary>
        private string GetLockFilePath(string projectFilePath)
        {
            var projectDirectory = Path.GetDirectoryName(projectFilePath) ?? string.Empty;
            // For example, /src/App/App.csproj gives /src/App/packages.App.lock.json.
            var projectLockFilePath = Path.Combine(projectDirectory, $"packages.{Path.GetFileNameWithoutExtension(projectFilePath)}.lock.json");
            return _fileSystem.FileExists(projectLockFilePath)
                ? projectLockFilePath
                : Path.Combine(projectDirectory, DefaultLockFileName);
        }

        /// <summary>
        /// Reads the lock file into the shape the resolver expects: centrally pinned transitive
        /// packages count as transitive, and every target is keyed by its long framework name
        /// (".NETCoreApp,Version=v8.0"), with runtime-specific targets merged into their framework.
        /// </summary>
        private static ProjectLockFile ParseLockFile(string content)
        {
            var document = JObject.Parse(content);
            // Types are fixed in the raw JSON so that deserialization only sees names
            // NugetDependencyType can hold.
            if (document["dependencies"] is JObject targets)
            {
                // ToList copies the entries first, because removing a package while enumerating
                // the live properties would throw.
                foreach (var package in targets.Properties().Select(target => target.Value).OfType<JObject>()
                             .SelectMany(target => target.Properties()).ToList())
                {
                    if (package.Value is not JObject packageEntry)
                    {
                        continue;
                    }

                    var type = (string)packageEntry["type"];
                    if (type == CentralTransitiveType)
                    {
                        // Centrally pinned packages are reported as ordinary transitive ones.
                        packageEntry["type"] = nameof(NugetDependencyType.Transitive);
                    }
                    else if (type != null && !Enum.TryParse<NugetDependencyType>(type, false, out _))
                    {
                        package.Remove();
                    }
                }
            }

            var lockFile = document.ToObject<ProjectLockFile>(JsonSerializer.CreateDefault());
            // A file without targets is returned as deserialized, or as an empty ProjectLockFile
            // when it deserialized to null.
            if (lockFile?.TargetFrameWorks == null)
            {
                return lockFile ?? new ProjectLockFile();
            }

            var frameworks = new Dictionary<string, Dictionary<string, ProjectLockFileDependency>>();
            // False sorts before true, so plain framework targets are merged before runtime
            // targets such as "net8.0/linux-x64".
            foreach (var (target, dependencies) in lockFile.TargetFrameWorks.OrderBy(target => target.Key.Contains('/')))
            {
                // "net8.0/linux-x64" is cut to "net8.0", which becomes ".NETCoreApp,Version=v8.0".
                var framework = ToLongFrameworkName(target.Split('/')[0]);
                if (!frameworks.TryGetValue(framework, out var frameworkDependencies))
                {
                    // Package names are compared ignoring case within a framework.
                    frameworkDependencies = new Dictionary<string, ProjectLockFileDependency>(StringComparer.OrdinalIgnoreCase);
                    frameworks[framework] = frameworkDependencies;
                }

                foreach (var (name, dependency) in dependencies ?? new Dictionary<string, ProjectLockFileDependency>())
                {
                    if (dependency != null)
                    {
                        // TryAdd keeps the first entry, so a package in both the plain and runtime
                        // targets keeps the plain target's entry.
                        frameworkDependencies.TryAdd(name, dependency);
                    }
                }
            }

            lockFile.TargetFrameWorks = frameworks;
            return lockFile;
        }

        /// <summary>
        /// "net8.0" gives ".NETCoreApp,Version=v8.0", "net472" gives ".NETFramework,Version=v4.7.2",
        /// "netstandard2.0" gives ".NETStandard,Version=v2.0"; a platform suffix is dropped. Long
        /// names are kept, and other short names keep their identifier.
        /// </summary>
        private static string ToLongFrameworkName(string framework)
        {
            // A name containing a comma is taken to be in long form already.
            if (framework.Contains(','))
            {
                return framework;
            }

            var match = ShortFrameworkPattern.Match(framework);
            if (!match.Success)
            {
                // A name not starting with letters, such as "8.0", becomes "8.0,Version=v0.0".
                return framework + ",Version=v0.0";
            }

            var identifier = match.Groups["identifier"].Value;
            // A missing version becomes "0.0", so a bare "net" reaches the dotted case and gives
            // ".NETFramework,Version=v0.0".
            var version = match.Groups["version"].Success ? match.Groups["version"].Value : "0.0";
            switch (identifier.ToLowerInvariant())
            {
                case "netcoreapp":
                    return $".NETCoreApp,Version=v{version}";
                case "netstandard":
                    return $".NETStandard,Version=v{version}";
                // "net8.0" has major 8 and gives ".NETCoreApp,Version=v8.0"; "net4.5" has major 4
                // and gives ".NETFramework,Version=v4.5".
                case "net" when version.Contains('.'):
                    // From 5.0 on, "net" names with a dotted version are .NET (Core).
                    return int.TryParse(version.Split('.')[0], out var major) && major >= 5
                        ? $".NETCoreApp,Version=v{version}"
                        : $".NETFramework,Version=v{version}";
                // "net472" gives "4.7.2", "net48" gives "4.8", and "net4" gives "4.0".
                case "net":
                    // .NET Framework versions are written one digit a part: "472" is 4.7.2.
                    return $".NETFramework,Version=v{(version.Length == 1 ? version + ".0" : string.Join(".", version.ToCharArray()))}";
                default:
                    // The identifier keeps its original casing: "uap10.0" gives
                    // "uap,Version=v10.0".
                    return $"{identifier},Version=v{version}";
            }
        }

        /// <summary>
        /// Quotes a path for the shell the command line service runs: bash takes it literally in
        /// single quotes, cmd in double quotes.
        /// </summary>
        private static string Quote(string value) => OperatingSystem.IsWindows()
            ? "\"" + value + "\""
            : "'" + value.Replace("'", "'\\''") + "'";
    }
}
