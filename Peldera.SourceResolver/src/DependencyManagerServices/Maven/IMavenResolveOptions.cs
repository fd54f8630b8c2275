/*
 * Read-only Maven settings: the manifest file and the full configuration file path.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Maven
{
    public interface IMavenResolveOptions
    {
        public string ManifestFile { get; }
        public string ConfigFileFullPath { get; }
    }
}
