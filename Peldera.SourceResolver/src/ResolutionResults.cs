/*
 * Wraps either a dependency result or a container result. Each constructor sets one of them and
 * leaves the other null, so callers must check which one is present.
 */
namespace Peldera.SourceResolver
{
    public sealed class ResolutionResults
    {
        public DependencyResolutionResult DependencyResolutionResult { get; }

        public ContainerResolutionResult ContainerResolutionResult { get; }

        public ResolutionResults(DependencyResolutionResult dependencyResolutionResult)
        {
            this.DependencyResolutionResult = dependencyResolutionResult;
        }

        public ResolutionResults(ContainerResolutionResult containerResolutionResult)
        {
            this.ContainerResolutionResult = containerResolutionResult;
        }
    }
}
