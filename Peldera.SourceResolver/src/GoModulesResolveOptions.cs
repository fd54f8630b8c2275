/*
 * Resolve options for Go modules, holding the manifest path, the lock file path when one was
 * found, and a flag marking a file that should not be resolved.
 */
using Peldera.Infra;
using Peldera.SourceResolver.DependencyManagerServices.GoModules;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class GoModulesResolveOptions : ResolveOptions, IGoModulesResolveOptions
    {
        public string ManifestFile { get; }
        /// <summary>
        /// Null when no lock file sits beside the manifest, which is also the default.
        /// </summary>
        public string LockFile { get; }
        public bool FileShouldNotBeResolved { get; }

        public GoModulesResolveOptions(string manifestFile, string lockFile = null, bool fileShouldNotBeResolved = false) : base(DependencyType.GOMODULES)
        {
            FileShouldNotBeResolved = fileShouldNotBeResolved;
            ManifestFile = manifestFile;
            LockFile = lockFile;
        }
    }
}
