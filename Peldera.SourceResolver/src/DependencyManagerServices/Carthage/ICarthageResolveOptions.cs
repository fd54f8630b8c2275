/*
 * Exposes the regular, private and resolved Carthage manifest file settings, each read-only.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Carthage
{
    public interface ICarthageResolveOptions
    {
        public string ManifestFile { get; }
        public string PrivateManifestFile { get; }
        public string ResolvedManifestFile { get; }
    }
}
