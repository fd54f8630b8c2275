/*
 * Carries the CocoaPods manifest and lock file paths for one resolution under the CocoaPods
 * dependency type, storing both exactly as given, null included.
 */
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class CocoaPodsResolveOptions : ResolveOptions, ICocoaPodsResolveOptions
    {
        public string ManifestFile { get; }

        public string LockFile { get; }

        public CocoaPodsResolveOptions(string manifestFile, string lockFile) : base(DependencyType.COCOAPODS)
        {
            ManifestFile = manifestFile;
            LockFile = lockFile;
        }
    }
}
