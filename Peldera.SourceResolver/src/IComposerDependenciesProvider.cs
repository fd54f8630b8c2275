/*
 * Contract that resolves one Composer dependency using both the full and production package lists,
 * writing into the resolution service and the extracted dependencies map.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IComposerDependenciesProvider
    {
        void ResolveDependency(ComposerDependency dependency, ComposerListResult composerAllList, ComposerListResult composerProdList, IDependencyResolutionService dependencyResolutionService, IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies);
    }
}
