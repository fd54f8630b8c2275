/*
 * Declares the Docker dependency type, taking its file patterns from the shared container pattern.
 */
namespace Peldera.SourceResolver
{
    public sealed class DockerResolutionConfiguration : IDependencyResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => Common.Docker.ContainerScanFilePattern;

        public DependencyType DependencyType => DependencyType.DOCKER;
    }
}
