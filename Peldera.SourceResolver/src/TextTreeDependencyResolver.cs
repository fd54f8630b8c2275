/*
 * Turns a flat list of text-tree rows, each carrying a hierarchy depth, into resolved dependencies
 * linked to their children. Every call of the recursive walk shares one queue and handles one
 * level of the tree: it descends when the next row is deeper and hands control back when the next
 * row is shallower. Each node goes through AddOrMergeValue into a single dictionary, so a package
 * seen in several branches ends up as one entry, and the dictionary's values are returned as an
 * immutable list.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public static class TextTreeDependencyResolver<TIn>
    where TIn : ITextTreeRow
    {
        public static IReadOnlyCollection<ResolvedDependencyV1> ResolveTreeDependencies(IEnumerable<TIn> resolvedDependencies)
        {
            var flat = new Queue<TIn>(resolvedDependencies);
            var dependencyDictionary = new Dictionary<ResolvedDependencyId, ResolvedDependencyV1>();
            // Rows at the top level are marked direct, and every deeper call passes false.
            BuildDependencyTreeRecursively(flat, dependencyDictionary, true);
            return ImmutableList.ToImmutableList(dependencyDictionary.Values);
        }

        private static void BuildDependencyTreeRecursively(
            Queue<TIn> flatDependencies,
            IDictionary<ResolvedDependencyId, ResolvedDependencyV1> allDependencies,
            bool isDirect,
            ResolvedDependencyV1 root = null,
            int rootHierarchy = -1)
        {
            while (flatDependencies.TryPeek(out var currentDependencyRow))
            {
                // rootHierarchy is the depth of this level's parent, so a strictly shallower row
                // belongs to an ancestor and is left in the queue for a caller to handle.
                if (IsCurrentRowDependencyNotAChildOfPreviousRow(currentDependencyRow, rootHierarchy)) // Nothing to handle anymore, get back to higher level of recursion
                {
                    return;
                }
                var row = flatDependencies.Dequeue();
                // An ignored row is dropped, and the rows beneath it are walked with the current
                // parent and directness, so they hang from that parent in its place.
                if (currentDependencyRow.ShouldBeIgnored)
                {
                    rootHierarchy = row.Hierarchy;
                    BuildDependencyTreeRecursively(flatDependencies, allDependencies, isDirect, root, rootHierarchy);
                    continue;
                }

                var dependency = HandleDependencyRow(allDependencies, isDirect, root, row);

                // After the last row there is nothing left to peek, so the walk ends here.
                if (!flatDependencies.TryPeek(out var nextDependencyRow))
                {
                    return;
                }

                // Example with depths 0,1,1,0: the first row recurses for the two depth-1 rows;
                // the second of those sees a shallower next row and breaks out, and the final
                // depth-0 row is then handled back at this level.
                if (nextDependencyRow.Hierarchy > row.Hierarchy) // I have children
                {
                    rootHierarchy = row.Hierarchy;
                    BuildDependencyTreeRecursively(flatDependencies, allDependencies, false, dependency, rootHierarchy);
                }
                else if (nextDependencyRow.Hierarchy < row.Hierarchy) // Next dependency is on another branch, handle it on an higher level of recursion
                {
                    break;
                }
                // Next dependency is a sibling, continue on this same branch
            }
        }

        private static ResolvedDependencyV1 HandleDependencyRow(
            IDictionary<ResolvedDependencyId, ResolvedDependencyV1> allDependencies,
            bool isDirect,
            ResolvedDependencyV1 root,
            TIn currentDependencyRow)
        {
            // Each row becomes a fresh dependency that is merged right away, so an earlier entry
            // for the same package absorbs its flags and frameworks.
            var dependency = currentDependencyRow.ToResolvedDependency(isDirect);
            allDependencies.AddOrMergeValue(dependency);
            if (root != null)
            {
                // Re-merging the parent after adding the child id copies that id into whichever
                // entry is stored for the parent's package.
                root.AddChild(dependency.Id);
                allDependencies.AddOrMergeValue(root);
            }

            return dependency;
        }

        private static bool IsCurrentRowDependencyNotAChildOfPreviousRow(TIn currentDependencyRow, int previousHierarchy)
        {
            // True only for a row strictly shallower than the parent; at the top level, where the
            // parent depth is -1, it is never true for depths of 0 or more.
            return currentDependencyRow.Hierarchy < previousHierarchy;
        }
    }
}
