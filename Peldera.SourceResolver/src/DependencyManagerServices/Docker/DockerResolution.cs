/*
 * String constants for Docker resolution: a scope name and a context key, built from the class
 * name, for the manifest file.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Docker
{
    public static class DockerResolution
    {
        public const string DockerResolutionScope = "DockerResolution";
        public static readonly string ManifestFileContextKey = $"{nameof(DockerResolution)}_CONTAINER_FILE";
    }
}
