/*
 * Read-only CocoaPods settings: the manifest file and its lock file.
 */
namespace Peldera.SourceResolver
{
    public interface ICocoaPodsResolveOptions 
    {
        public string ManifestFile { get; }
        public string LockFile { get; }
    }
}
