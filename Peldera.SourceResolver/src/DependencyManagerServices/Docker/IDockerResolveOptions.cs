/*
 * Exposes the single read-only Docker resolution setting: the container file.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Docker
{
    public interface IDockerResolveOptions
    {
        public string ContainerFile { get; }
    }
}
