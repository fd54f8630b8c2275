/*
 * Resolve options for the Docker type, holding the container file path as given; the Docker
 * analyzer passes an absolute path.
 */
using Peldera.SourceResolver.DependencyManagerServices.Docker;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class DockerResolveOptions : ResolveOptions, IDockerResolveOptions
    {
        public string ContainerFile { get; }

        public DockerResolveOptions(string containerFile)
            : base(DependencyType.DOCKER)
        {
            ContainerFile = containerFile;
        }
    }
}
