/*
 * Installs a yarn project's dependencies one at a time instead of through a single install. First
 * it reads the root package.json and the workspace package.json files. It cleans the yarn cache
 * and empties the "dependencies" and "devDependencies" objects of every file on disk. It then runs
 * yarn add for each dependency from the originally read content, using "yarn workspace" for
 * workspace files. The registry is switched to the default yarn registry only when the configured
 * one does not answer. A finally block writes the original text back to every file, so the files
 * end in their first state even when an install throws. Names and versions are screened before
 * they are placed in a shell command.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Yarn
{
    public sealed class YarnFallbackService : IYarnFallbackService
    {
        private readonly WorkspacesCollector _workspacesCollector;
        private readonly ICommandLineService _commandLineService;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private const string AddCommandParameter = "add --non-interactive --ignore-scripts";

        /// <summary>
        /// Matches from "dependencies" to the first closing brace, so an empty object replaces the
        /// whole block. The leading quote keeps it from matching inside "devDependencies".
        /// </summary>
        private const string DependenciesRegex = "\"dependencies\"\\s*:\\s*{[^}]*}";
        private const string DevDependenciesRegex = "\"devDependencies\"\\s*:\\s*{[^}]*}";

        private static readonly Regex SafeNameRegex = new Regex("^(@[a-z0-9._~-]+/)?[a-z0-9._~-]+$", RegexOptions.IgnoreCase);
        /// <summary>
        /// The version is placed inside double quotes on the command line, so any of these
        /// characters causes the dependency to be skipped.
        /// </summary>
        private static readonly char[] UnsafeVersionCharacters = { '"', '`', '$', '%', '\r', '\n' };

        public YarnFallbackService(
            ICommandLineService commandLineService,
            WorkspacesCollector workspacesCollector,
            IScanArguments scanArguments,
            IJsonFileParser jsonFileParser,
            IExtendedLogger logger,
            IFileSystem fileSystem
        )
        {
            _workspacesCollector = workspacesCollector;
            _commandLineService = commandLineService;
            _jsonFileParser = jsonFileParser;
            _scanArguments = scanArguments;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public void ApplyFallbackSystem(string packageJsonFilePath, bool ignoreDevDependencies = false)
        {
            // A bare "package.json" has no directory part, so "." is used.
            var workingDirectory = Path.GetDirectoryName(packageJsonFilePath);
            workingDirectory = string.IsNullOrEmpty(workingDirectory) ? "." : workingDirectory;
            
            // Read before the try block, so the finally block always has the original text to
            // restore.
            var packageJsonContent = _fileSystem.ReadFile(packageJsonFilePath);
            var workspaces = _workspacesCollector.CollectWorkspacesFiles(workingDirectory, packageJsonContent);

            try
            {
                CleanYarnCache(workingDirectory);
                CleanDependencies(packageJsonFilePath, packageJsonContent, workspaces);
                
                var registry = GetRegistryInUse(workingDirectory);
                var hasRegistry = !string.IsNullOrEmpty(registry);
                // The default registry is used only when a registry is configured and does not
                // answer. If "yarn config get registry" fails, the registry is empty and the
                // default is not forced.
                var useDefaultRegistry = hasRegistry && RegistryIsUnreachable(registry);
                
                // Dependencies come from the content read earlier, not from the emptied file now
                // on disk.
                InstallMainFileDependencies(workingDirectory, packageJsonContent, ignoreDevDependencies, useDefaultRegistry);
                InstallWorkspacesFilesDependencies(workingDirectory, workspaces, ignoreDevDependencies, useDefaultRegistry);
            }
            finally
            {
                // Runs even when an install step throws, undoing the emptying done by
                // CleanDependencies.
                RestoreFiles(packageJsonFilePath, packageJsonContent, workspaces);
            }
        }

        /// <summary>
        /// A failed cache clean is only logged and does not stop the fallback.
        /// </summary>
        private void CleanYarnCache(string workingDirectory)
        {
            var processOutput = _commandLineService.ExecuteCommand(workingDirectory, "yarn cache clean", retrieveOutput: true);

            if (processOutput.ExitCode != 0)
            {
                _logger.Info("Failed to clean yarn cache.");
            }
        }

        private void CleanDependencies(string packageJsonFilePath,
            string originalFileContent,
            Dictionary<string, string> workspacesFiles)
        {
            CleanPackageDependencies(packageJsonFilePath, originalFileContent);

            foreach (var (workspaceFile, workspaceFileContent) in workspacesFiles)
            {
                CleanPackageDependencies(workspaceFile, workspaceFileContent);
            }
        }

        /// <summary>
        /// Files whose original content was empty are not written back; emptying left them
        /// unchanged.
        /// </summary>
        private void RestoreFiles(string packageJsonFilePath, 
            string originalFileContent, 
            Dictionary<string, string> workspacesFiles)
        {
            if (!string.IsNullOrEmpty(originalFileContent))
            {
                _fileSystem.WriteFile(packageJsonFilePath, originalFileContent);
            }
            
            foreach (var (workspaceFilePath, workspaceFileContent) in workspacesFiles)
            {
                if (!string.IsNullOrEmpty(workspaceFileContent))
                {
                    _fileSystem.WriteFile(workspaceFilePath, workspaceFileContent);
                }
            }
        }

        private void InstallMainFileDependencies(string workingDirectory,
            string fileContent,
            bool ignoreDevDependencies, 
            bool useDefaultRegistry)
        {
            var packageJson = ParsePackageJsonFile(fileContent);
            InstallDependencies(workingDirectory, packageJson.Dependencies, useDefaultRegistry);
            
            if (!ignoreDevDependencies)
            {
                InstallDependencies(workingDirectory, packageJson.DevDependencies, useDefaultRegistry, isDev: true);
            }
        }

        private void InstallWorkspacesFilesDependencies(string workingDirectory, 
            Dictionary<string, string> workspacesFiles, 
            bool ignoreDevDependencies, 
            bool useDefaultRegistry)
        {
            foreach (var (workspaceFilePath, workspaceFileContent) in workspacesFiles)
            {
                var packageJson = ParsePackageJsonFile(workspaceFileContent);
                // The workspace name passed to "yarn workspace" is the "name" field of the
                // workspace's package.json. When no name is found, the name of the folder that
                // holds it is used instead. For example, "packages/api/package.json" gives "api".
                var workspaceName = string.IsNullOrEmpty(packageJson.Name)
                    ? Path.GetFileName(Path.GetDirectoryName(workspaceFilePath))
                    : packageJson.Name;
                
                InstallWorkspaceDependencies(workingDirectory,workspaceName, packageJson.Dependencies, useDefaultRegistry);  
                
                if (!ignoreDevDependencies)
                {
                    InstallWorkspaceDependencies(workingDirectory, workspaceName, packageJson.DevDependencies, useDefaultRegistry, isDev: true );
                }
            }
        }

        /// <summary>
        /// Adds each dependency in a separate yarn call at the workspace root, which is what -W
        /// allows. A failed call is logged and the loop continues with the next dependency. A null
        /// dictionary means there is nothing to add.
        /// </summary>
        private void InstallDependencies(string workingDirectory, Dictionary<string, string> dependencies, bool useDefaultRegistry, bool isDev = false)
        {
            if (dependencies == null)
            {
                return;
            }

            var installCommand = "yarn add --non-interactive --ignore-scripts -W";

            if (isDev)
            {
                installCommand += " --dev";
            }

            if (useDefaultRegistry)
            {
                installCommand += " --registry https://registry.yarnpkg.com";
            }
            
            foreach (var dependency in dependencies)
            {
                var (dependencyName, dependencyVersion) = dependency;

                // Unsafe entries are skipped rather than passed into the command line.
                if (!IsSafeName(dependencyName) || !IsSafeVersion(dependencyVersion))
                {
                    _logger.Info($"Skipping yarn dependency with unsupported characters. Dependency name: {dependencyName}");
                    continue;
                }

                var processOutput = ExecuteYarnCommand(workingDirectory, installCommand, dependencyName, dependencyVersion, retrieveOutput: true);
                
                if (processOutput.ExitCode != 0)
                {
                    _logger.Info($"Failed to install yarn dependency. Dependency name: {dependencyName}; Dependency version: {dependencyVersion}");
                }
            }
        }
        
        private void InstallWorkspaceDependencies(string workingDirectory, 
            string workspace,
            Dictionary<string, string> dependencies, 
            bool useDefaultRegistry, 
            bool isDev = false)
        {
            if (dependencies == null)
            {
                return;
            }

            // The workspace name is part of the command too, so an unsafe one skips the whole
            // workspace.
            if (!IsSafeName(workspace))
            {
                _logger.Info($"Skipping yarn workspace with unsupported characters. Workspace: {workspace}");
                return;
            }
            
            var installCommand = $"yarn workspace {workspace} add --non-interactive --ignore-scripts";
            
            if (isDev)
            {
                installCommand += " --dev";
            }

            if (useDefaultRegistry)
            {
                installCommand += " --registry https://registry.yarnpkg.com";
            }
            
            foreach (var (dependencyName, dependencyVersion) in dependencies)
            {
                if (!IsSafeName(dependencyName) || !IsSafeVersion(dependencyVersion))
                {
                    _logger.Info($"Skipping yarn dependency with unsupported characters. Dependency name: {dependencyName}");
                    continue;
                }

                var processOutput = ExecuteYarnCommand(workingDirectory, installCommand, dependencyName, dependencyVersion, retrieveOutput: true);
                
                if (processOutput.ExitCode != 0)
                {
                    _logger.Info($"Failed to install yarn dependency. Dependency name: {dependencyName}; Dependency version: {dependencyVersion}");
                }
            }
        }

        private ProcessOutput ExecuteYarnCommand(string workingDirectory, string installCommand, string dependencyName, string dependencyVersion, bool retrieveOutput = false)
        {
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.YARN, out var additionalInstallationParameters);
            // For example, the root command with no extra arguments, name "lodash" and version
            // "^4.17.0" gives: yarn add --non-interactive --ignore-scripts -W  lodash@"^4.17.0". A
            // null extra value leaves the doubled space.
            var command = $"{installCommand} {additionalInstallationParameters} {dependencyName}@\"{dependencyVersion}\"";

            _logger.Info($"Executing `{command}` in workingDirectory={workingDirectory}");
            return _commandLineService.ExecuteCommand(workingDirectory, command, retrieveOutput);
        }

        private static bool IsSafeName(string name)
        {
            return !string.IsNullOrEmpty(name) && SafeNameRegex.IsMatch(name);
        }

        private static bool IsSafeVersion(string version)
        {
            // A null or empty version counts as safe and yields name@"".
            return string.IsNullOrEmpty(version) || version.IndexOfAny(UnsafeVersionCharacters) < 0;
        }

        private PackageJsonDto ParsePackageJsonFile(string fileContent)
        {
            // Empty content gives a new PackageJsonDto instead of being parsed.
            return string.IsNullOrEmpty(fileContent) ? new PackageJsonDto() : _jsonFileParser.ParseString<PackageJsonDto>(fileContent);
        }

        private void CleanPackageDependencies(string packageJsonFilePath, string fileContent)
        {
            // Both objects are emptied and the file is always written back, even when neither
            // pattern matched.
            fileContent = ReplaceJsonObject(DependenciesRegex, fileContent, "\"dependencies\": {}");
            fileContent = ReplaceJsonObject(DevDependenciesRegex, fileContent, "\"devDependencies\": {}");
            
            _fileSystem.WriteFile(packageJsonFilePath, fileContent);
        }

        private string ReplaceJsonObject(string pattern, string fileContent, string replacement)
        {
            if (!string.IsNullOrEmpty(fileContent))
            {
                fileContent = Regex.Replace(fileContent, pattern, replacement);
            }

            return fileContent;
        }
        
        private string GetRegistryInUse(string dirPath)
        {
            var processOutput = _commandLineService.ExecuteCommand(dirPath, "yarn config get registry", retrieveOutput: true);
            
            if (processOutput.ExitCode == 0)
            {
                // Lowercased before it is used as the URL for the reachability check.
                return processOutput.Output.ToLower();
            }

            _logger.Error($"Failed to execute Yarn command `yarn config get registry` in dirPath={dirPath}");

            return string.Empty;
        }

        /// <summary>
        /// Sends a HEAD request with a 15-second timeout. Any status other than 200, or a
        /// WebException, counts as unreachable.
        /// </summary>
        private static bool RegistryIsUnreachable(string url)
        {
            var request = (HttpWebRequest) WebRequest.Create(url);
            request.Timeout = 15000;
            request.Method = "HEAD";
            try
            {
                using var response = (HttpWebResponse) request.GetResponse();
                return response.StatusCode != HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return true;
            }
        }
    }
}
