/*
 * Walks a Composer dependency tree and registers with the resolution service each package found in
 * the full list, linking parents to their children. A package's version comes from the full list,
 * and it is marked dev when the production list lacks it. The recursion is post-order: children
 * are registered before their parent. The caller's extractedDependencies map records what has been
 * added, and a leaf whose id is already recorded is skipped. Packages absent from the full list
 * are skipped together with their subtrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public sealed class ComposerDependenciesProvider : IComposerDependenciesProvider
    {
        /// <summary>
        /// The top-level call treats the given dependency as direct. The recursive result is
        /// discarded, since everything is recorded through the service and the map.
        /// </summary>
        public void ResolveDependency(
            ComposerDependency dependency,
            ComposerListResult composerAllList,
            ComposerListResult composerProdList,
            IDependencyResolutionService dependencyResolutionService,
            IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies)
        {
            ExtractDependenciesRecursive(dependency, composerAllList, composerProdList, dependencyResolutionService,
                extractedDependencies);
        }

        private static ResolvedDependencyV2 ExtractDependenciesRecursive(ComposerDependency dependency,
            ComposerListResult composerAllList, ComposerListResult composerProdList,
            IDependencyResolutionService dependencyResolutionService,
            IDictionary<ResolvedDependencyId, ResolvedDependencyV2> extractedDependencies,
            bool isDirect = true)
        {
            // An empty full list makes All true, so nothing is resolved.
            if (composerAllList.Dependencies.All(c => c.Name != dependency.Name))
            {
                return null;
            }

            var allListDependency = composerAllList.Dependencies.First(c => c.Name == dependency.Name);
            // Dev means absent from the production list: a package in the full list but not in the
            // prod list gets isDevDependency true.
            var isDevDependency = composerProdList.Dependencies.FirstOrDefault(c => c.Name == dependency.Name) == null;
            var processedDependency =
                ResolvedDependencyCreatorV2.CreateComposer(Guid.NewGuid(), dependency.Name, allListDependency.Version, isDirect, isDevDependency);

            var allChildrenDependencies = new List<ResolvedDependencyV2>();
            // A child missing from the full list is dropped and gets no entry in Children.
            foreach (var childDependency in dependency.Dependencies)
            {
                var child = composerAllList.Dependencies.FirstOrDefault(c => c.Name == childDependency.Name);
                if (child != null)
                {
                    // The child id is added before recursing, so the parent lists the child even
                    // when the recursive call returns null for an already recorded leaf. In that
                    // case no AddChildDependency link is made.
                    processedDependency.Children.Add(new ChildDependencyId(childDependency.Name, child.Version));
                    var childProcessedDependency = ExtractDependenciesRecursive(childDependency,
                        composerAllList, composerProdList, dependencyResolutionService, extractedDependencies,
                        isDirect: false);
                    if (childProcessedDependency != null)
                    {
                        allChildrenDependencies.Add(childProcessedDependency);
                    }
                }
            }

            // Only leaves are deduplicated; a repeated package with children is added again and
            // overwrites its map entry. Example: if A and C both depend on leaf B, B is added
            // under A. Under C this check returns null whenever B's id is already in the map.
            if (extractedDependencies.ContainsKey(processedDependency.Id) && dependency.Dependencies.None())
            {
                return null;
            }

            dependencyResolutionService.AddDependency(processedDependency);
            extractedDependencies[processedDependency.Id] = processedDependency;
            AddChildren(dependencyResolutionService, processedDependency, allChildrenDependencies);

            return processedDependency;
        }

        private static void AddChildren(IDependencyResolutionService dependencyResolutionService,
            ResolvedDependencyV2 parent, IEnumerable<ResolvedDependencyV2> children)
        {
            foreach (var child in children)
            {
                dependencyResolutionService.AddChildDependency(parent, child);
            }
        }
    }
}
