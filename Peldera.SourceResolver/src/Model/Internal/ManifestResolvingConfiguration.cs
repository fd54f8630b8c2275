/*
 * Immutable resolve parameters for one manifest file: its path relative to the project, the
 * resolve options that carry the dependency type, and whether the file is ignored.
 */
namespace Peldera.SourceResolver.Model.Internal
{
    public sealed class ManifestResolvingConfiguration : IManifestFileResolveParams
    {
        public string ManifestFileRelativePath { get; }
        
        public ResolveOptions ResolveOptions { get; }
        
        public bool IsIgnored { get; }
        
        public ManifestResolvingConfiguration(string manifestFileRelativePath, ResolveOptions resolveOptions, bool isIgnored)
        {
            ManifestFileRelativePath = manifestFileRelativePath;
            ResolveOptions = resolveOptions;
            IsIgnored = isIgnored;
        }
    }
}
