/*
 * Read-only SwiftPM setting: the manifest file to resolve.
 */
namespace Peldera.SourceResolver
{
    public interface ISwiftPmResolveOptions
    {
        public string ManifestFile { get; }
    }
}
