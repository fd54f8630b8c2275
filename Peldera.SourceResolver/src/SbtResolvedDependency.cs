/*
 * Pairs one resolved sbt dependency with a collection of parent dependency ids, and the
 * constructor stores both references as given.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public sealed class SbtResolvedDependency
    {
        public ResolvedDependency ResolvedDependency { get; set; }
        
        public IReadOnlyCollection<ResolvedDependencyId> Parents { get; set; }

        public SbtResolvedDependency(ResolvedDependency resolvedDependency, IReadOnlyCollection<ResolvedDependencyId> parents)
        {
            ResolvedDependency = resolvedDependency;
            
            Parents = parents;
        }
    }
}
