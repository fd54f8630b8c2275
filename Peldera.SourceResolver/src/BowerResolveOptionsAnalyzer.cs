/*
 * Builds Bower resolve options for a scan. It keeps only paths whose file name matches the Bower
 * manifest name, ignoring case, and maps each one to a BowerResolveOptions. The configuration path
 * is the nearest configuration file found from the manifest's directory upward to the base
 * directory, or an empty string when there is none. File checks go through IFileSystem.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging.Logger;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver
{
    public sealed class BowerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;

        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        public BowerResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory,
            ScanArguments clientScanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            var manifestFiles = GetManifestFiles(relativeFilePaths);
            foreach (var relativeFilePath in manifestFiles)
            {
                var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
                var currentDir = Path.GetDirectoryName(fullFilePath);
                Logger.Debug($"Found {Bower.ManifestFileName}: {relativeFilePath}");

                // Dictionary.Add throws if the same relative path is listed twice in the input.
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeFilePath,
                    new ResolvingConfiguration {ResolveOptions = new BowerResolveOptions(GetConfigFile(currentDir, baseDirectory))});
            }

            return dependencyResolutionConfiguration;
        }

        private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Bower.ManifestFileName));
        }

        private string GetConfigFile(string manifestFileDir, string baseDirectory)
        {
            // A configuration file next to the manifest wins; the upward search runs only when it
            // is absent.
            var configFile = GetConfigFileFromSameDirectory(manifestFileDir);
            if (string.IsNullOrEmpty(configFile))
            {
                configFile = GetConfigFileUpwardsDirectoryTree(manifestFileDir, baseDirectory);
            }

            return configFile;
        }

        private string GetConfigFileFromSameDirectory(string manifestFileDir)
        {
            if (!string.IsNullOrEmpty(manifestFileDir))
            {
                var file = Path.Combine(manifestFileDir, Bower.ConfigurationFileName);
                if (_fileSystem.FileExists(file))
                {
                    Logger.Debug($"Found {Bower.ConfigurationFileName}: {file}");
                    return file;
                }
            }

            return string.Empty;
        }

        private string GetConfigFileUpwardsDirectoryTree(string manifestFileDir, string baseDirectory)
        {
            Ensure.NotNullOrEmpty(nameof(baseDirectory), baseDirectory);

            if (!string.IsNullOrEmpty(manifestFileDir))
            {
                var file = Path.Combine(manifestFileDir, Bower.ConfigurationFileName);
                if (_fileSystem.FileExists(file))
                {
                    Logger.Debug($"Found {Bower.ConfigurationFileName}: {file}");
                    return file;
                }

                // Stops at the base directory by exact, case-sensitive string equality: with
                // manifest directory "/repo/a/b" and base "/repo", it checks "/repo/a/b", then
                // "/repo/a", then "/repo" and stops. If the strings never match, the walk goes on
                // to the root, where GetDirectoryName returns null and the search ends with an
                // empty string.
                if (baseDirectory.Equals(manifestFileDir))
                {
                    return string.Empty;
                }

                // Trimming a trailing backslash makes GetDirectoryName return the parent:
                // "C:\repo\a\" would give "C:\repo\a", while the trimmed form gives "C:\repo".
                var parentDir = Path.GetDirectoryName(manifestFileDir.TrimEnd('\\'));
                return GetConfigFileUpwardsDirectoryTree(parentDir, baseDirectory);
            }

            return string.Empty;
        }
    }
}
