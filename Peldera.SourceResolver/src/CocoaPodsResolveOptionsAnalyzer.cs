/*
 * Picks the CocoaPods manifests out of the scanned relative paths and pairs each with the lock
 * file beside it. GenerateResolveOptions filters the paths and joins each one to the base
 * directory. It then stores a CocoaPodsResolveOptions under the relative path, holding the full
 * manifest path and the lock file path. The file system is used only to test whether a lock file
 * exists.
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
    public sealed class CocoaPodsResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;

        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        public CocoaPodsResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory,
            ScanArguments clientScanArguments)
        {
            var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            var manifestFiles = GetManifestFiles(relativeFilePaths); //podfiles
            foreach (var relativeFilePath in manifestFiles)
            {
                // The options hold this full path, and the lock file is looked for in its folder.
                var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
                Logger.Debug($"Found {CocoaPods.ManifestFileName}: {relativeFilePath}");

                // Add throws if the same relative path appears twice.
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeFilePath, new ResolvingConfiguration
                {
                    ResolveOptions = new CocoaPodsResolveOptions(fullFilePath, GetLockFile(fullFilePath))
                });
            }

            return dependencyResolutionConfiguration;
        }

        private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        {
            // The name test ignores case, and every path whose file name is not the manifest name
            // is dropped.
            return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(CocoaPods.ManifestFileName));
        }

        /// <summary>
        /// Only the manifest's own folder is searched; there is no upward walk as Bower has.
        /// </summary>
        private string GetLockFile(string manifestFileFullPath)
        {
            var currDir = Path.GetDirectoryName(manifestFileFullPath);
            // A path with no folder part gives a null or empty directory, and the lock file is
            // then treated as missing.
            if (!string.IsNullOrEmpty(currDir))
            {
                var file = Path.Combine(currDir, CocoaPods.LockFileName);
                if (_fileSystem.FileExists(file))
                {
                    Logger.Debug($"Found {CocoaPods.LockFileName}: {file}");
                    return file;
                }
            }

            // An empty string, not null, is what the options expect for a missing lock file.
            return string.Empty;
        }
    }
}
