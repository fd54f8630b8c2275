/*
 * Turns a scan's list of relative file paths into Carthage resolution settings.
 * GenerateResolveOptions keeps only the paths whose file name matches the Carthage manifest name
 * and joins each one to the base directory. It then asks the injected file system whether the
 * private and resolved manifest files sit in the same folder. Each match becomes one
 * ResolvingConfiguration, keyed by its original relative path, and clientScanArguments is never
 * read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Carthage
{
    public sealed class CarthageResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        public CarthageResolveOptionsAnalyzer(
            IFileSystem fileSystem)
        {
            this._fileSystem = fileSystem;
        }

        public DependencyResolutionConfiguration GenerateResolveOptions(
            IReadOnlyCollection<string> relativeFilePaths, 
            string baseDirectory,
            ScanArguments clientScanArguments)
        {
            var result = new DependencyResolutionConfiguration();

            // The name test ignores case and looks only at the final path segment, so a manifest
            // in any subfolder is picked up, while every other file is skipped.
            foreach (var manifestFile in GetManifestFiles(relativeFilePaths))
            {
                // For example, base directory /repo and manifest path app/M give /repo/app/M, and
                // /repo/app is the folder then searched for both companion files.
                var manifestFileFullPath = Path.Combine(baseDirectory, manifestFile);

                Logger.Debug($"Found {Peldera.Common.Carthage.ManifestFileName}: {manifestFile}");

                var resolvingConfiguration = new ResolvingConfiguration
                {
                    ResolveOptions = new CarthageResolveOptions(manifestFileFullPath,
                        GetPrivateManifestFile(manifestFileFullPath),
                        GetResolvedManifestFile(manifestFileFullPath)
                        )
                };

                result.FileResolveConfigurations.Add(manifestFile, resolvingConfiguration);
            }

            return result;
        }

        private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Peldera.Common.Carthage.ManifestFileName));
        }

        /// <summary>
        /// Returns the companion path only when that file exists; a missing file, or a manifest
        /// path with no folder part, yields an empty string, never null.
        /// </summary>
        private string GetPrivateManifestFile(string manifestFileFullPath)
        {
            var manifestFileDirFullPath = Path.GetDirectoryName(manifestFileFullPath);
            if (string.IsNullOrEmpty(manifestFileDirFullPath))
            {
                return string.Empty;
            }

            var privateManifestFile = Path.Combine(manifestFileDirFullPath, Peldera.Common.Carthage.PrivateManifestFileName);
            if (!_fileSystem.FileExists(privateManifestFile))
            {
                return string.Empty;
            }

            Logger.Debug($"Found {Peldera.Common.Carthage.PrivateManifestFileName}: {privateManifestFile}");

            return privateManifestFile;
        }

        /// <summary>
        /// Same lookup as the private manifest, applied to the resolved manifest name in the same
        /// folder; the two lookups are independent, so either can be empty on its own.
        /// </summary>
        private string GetResolvedManifestFile(string manifestFileFullPath)
        {
            var manifestFileDirFullPath = Path.GetDirectoryName(manifestFileFullPath);
            if (string.IsNullOrEmpty(manifestFileDirFullPath))
            {
                return string.Empty;
            }

            var resolvedManifestFile = Path.Combine(manifestFileDirFullPath, Peldera.Common.Carthage.ResolvedManifestFileName);
            if (!_fileSystem.FileExists(resolvedManifestFile))
            {
                return string.Empty;
            }

            Logger.Debug($"Found {Peldera.Common.Carthage.ResolvedManifestFileName}: {resolvedManifestFile}");

            return resolvedManifestFile;
        }
    }
}
