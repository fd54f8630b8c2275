/*
 * Maven result that may carry a dependency resolution service; GetDependencyCount ends that
 * service's resolution and counts from it, or falls back to the Dependencies list.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Maven;

public sealed class MavenDependencyServiceResolutionResult : DependencyServiceResolutionResult<ResolvedDependency>
{
   public IDependencyResolutionService DependencyResolutionService { get; init; }

   public int GetDependencyCount()
   {
      return DependencyResolutionService?.EndDependencyResolution().GetDependenciesCount() ?? Dependencies.Count;
   }
}
