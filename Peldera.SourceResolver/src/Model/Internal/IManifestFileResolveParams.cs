/*
 * Read-only parameter carrying the manifest file's relative path for resolution.
 */
namespace Peldera.SourceResolver.Model.Internal
{
    public interface IManifestFileResolveParams
    {
        string ManifestFileRelativePath { get; }
    }
}
