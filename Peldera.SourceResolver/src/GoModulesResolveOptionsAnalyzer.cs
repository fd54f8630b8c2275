/*
 * Produces Go modules resolve options for every path whose file name equals the manifest or lock
 * file name, ignoring case, keyed by relative path. For each match, the injected file system is
 * asked whether a lock file exists in the same folder, and its full path or null is recorded. A
 * match that is itself the lock file is flagged as not to be resolved. So a folder holding both
 * files yields two entries: the manifest with its lock path, and the flagged lock file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public sealed class GoModulesResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IFileSystem _fileSystem;

        public GoModulesResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths,
            string baseDirectory, ScanArguments clientScanArguments)
        {
            var result = new DependencyResolutionConfiguration();

            foreach (string relativeFilePath in GetManifests(relativeFilePaths))
            {
                string manifestPath = Path.Combine(baseDirectory, relativeFilePath);
                string lockPath = GetLockFilePath(manifestPath);
                // These are equal only when the matched file is the lock file itself. Under base
                // /r, a/<lock name> gives /r/a/<lock name> for both paths. A manifest match gives
                // a different lock path or null.
                bool ignoreManifestFile = manifestPath == lockPath;
                var resolvingConfig = new ResolvingConfiguration
                {
                    ResolveOptions = new GoModulesResolveOptions(manifestPath, lockPath, ignoreManifestFile)
                };

                result.FileResolveConfigurations.Add(relativeFilePath, resolvingConfig);
            }

            return result;
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths) =>
            relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Common.GoModules.ManifestFileName)
                                                || Path.GetFileName(filePath).EqualsIgnoreCase(Common.GoModules.LockFileName));

        private string GetLockFilePath(string manifestFilePath)
        {
            var folder = Path.GetDirectoryName(manifestFilePath);
            // Null when the manifest path has no directory part, such as a root path.
            if (folder == null)
                return null;

            var lockFile = Path.Combine(folder, Common.GoModules.LockFileName);
            if (!_fileSystem.FileExists(lockFile))
                return null;

            return lockFile;
        }
    }
}
