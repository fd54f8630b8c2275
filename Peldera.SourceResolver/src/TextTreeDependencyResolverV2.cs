/*
 * Builds a dependency graph from flat text-tree rows in two passes and reports it through an
 * IDependencyResolutionService. BuildDependencies walks the queue once, keeping one
 * ResolvedDependencyV2 for each name and version, plus a tree of PackageIdentifier nodes, one per
 * row, each mapped to its child nodes. ResolveTreeDependencies then starts from every direct node
 * and recurses down that tree, filling in child ids and calling AddDependency and
 * AddChildDependency, and finally returns what EndDependencyResolution yields. A row counts as
 * direct when it sits at the smallest depth present in the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Records one row's position in the tree. It overrides neither Equals nor GetHashCode, so
    /// dictionaries and sets hold it by reference, and two rows of the same package are always two
    /// different nodes.
    /// </summary>
    internal sealed class PackageIdentifier : IComparable
    {
        public PackageIdentifier(string name, string version, int hierarchy, bool isDirect)
        {
            Name = name;
            Version = version;
            Hierarchy = hierarchy;
            IsDirect = isDirect;
        }

        public string Name;
        public string Version;
        public int Hierarchy;
        public bool IsDirect;

        public int CompareTo(object obj)
        {
            // Returns 0 when name, version and depth all match, ignoring directness, and 1 in
            // every other case.
            if (obj is PackageIdentifier p && p.Name == Name && p.Version == Version && p.Hierarchy == Hierarchy)
            {
                return 0;
            }

            return 1;
        }
    }

    public static class TextTreeDependencyResolverV2<TIn>
    where TIn : ITextTreeRow
    {
        public static DependencyResolutionResult ResolveTreeDependencies(IEnumerable<TIn> resolvedDependencies,
            IDependencyResolutionService dependencyResolutionService)
        {
            var flat = new Queue<TIn>(resolvedDependencies);
            var (listAllDependencyV2, dependencyTree) = BuildDependencies(flat);
            // Only direct nodes start a walk; nested nodes are reached through their parents.
            foreach (var elementV2 in dependencyTree.Where(x => x.Key.IsDirect))
                BuildTreeRecursive(elementV2, listAllDependencyV2, dependencyTree, dependencyResolutionService);
            return dependencyResolutionService.EndDependencyResolution();
        }

        private static ResolvedDependencyV2 BuildTreeRecursive(KeyValuePair<PackageIdentifier, ISet<PackageIdentifier>> resolvedDependencyV2,
            IEnumerable<ResolvedDependencyV2> listAllDependencyV2,
            Dictionary<PackageIdentifier, ISet<PackageIdentifier>> dependencyTree,
            IDependencyResolutionService dependencyResolutionService)
        {
            var listChildrenResolved = new List<ResolvedDependencyV2>();
            // The shared model is found by name and version, so every row of the same package
            // writes its children into one object.
            var elementResolved = listAllDependencyV2.First(x =>
                x.Id.Name == resolvedDependencyV2.Key.Name && x.Id.Version == resolvedDependencyV2.Key.Version);
            foreach (var child in resolvedDependencyV2.Value)
            {
                // The child's tree entry is found by reference equality on its key and resolved
                // depth-first, before its parent.
                var dependencyResolved = BuildTreeRecursive(dependencyTree.FirstOrDefault(x => x.Key == child),
                    listAllDependencyV2, dependencyTree, dependencyResolutionService);
                elementResolved.Children.Add(new ChildDependencyId(dependencyResolved.Id.Name,
                    dependencyResolved.Id.Version));
                listChildrenResolved.Add(dependencyResolved);
            }

            // AddDependency runs only after all children are done, so the service receives leaves
            // first and each parent with its child ids already set, followed by its child links in
            // input order.
            dependencyResolutionService.AddDependency(elementResolved);
            listChildrenResolved.ForEach(x => dependencyResolutionService.AddChildDependency(elementResolved, x));
            return elementResolved;
        }

        private static (
            ISet<ResolvedDependencyV2> ListAllDependencyV2,
            Dictionary<PackageIdentifier, ISet<PackageIdentifier>> DependencyTree) BuildDependencies(Queue<TIn> flatDependencies)
        {
            var listAllDependencyV2 = new HashSet<ResolvedDependencyV2>();
            var dependencyTree = new Dictionary<PackageIdentifier, ISet<PackageIdentifier>>();
            // Holds every depth sorted in ascending order; its minimum defines which rows are
            // direct, and IsTheNextOne uses it to find the depth just below a given one.
            var listHierarchy = flatDependencies.Select(x => x.Hierarchy).OrderBy(x => x).ToList();
            // father is the node under which the next non-direct row is filed. previousHierarchy
            // and previousIsDirect describe the last ignored row, and -1 means no ignored row has
            // been seen since the last direct row.
            PackageIdentifier father = null;
            var previousIsDirect = false;
            var previousHierarchy = -1;
            while (flatDependencies.Any())
            {
                var current = flatDependencies.Dequeue();
                var isDirect = IsDirect(current.Hierarchy, listHierarchy);

                // Ignored rows get no node; only their depth and directness are kept, for the rows
                // that follow.
                if (current.ShouldBeIgnored)
                {
                    previousIsDirect = isDirect;
                    previousHierarchy = current.Hierarchy;
                    continue;
                }

                if (isDirect)
                {
                    previousHierarchy = -1;
                    previousIsDirect = false;
                }
                else if (previousHierarchy > -1 && IsTheNextOne(previousHierarchy, current.Hierarchy, listHierarchy))
                {
                    isDirect = previousIsDirect;
                }

                var dependencyModel = current.ToResolvedDependencyV2(isDirect);
                // Only the first row of a given name and version creates the shared model; later
                // rows reuse it, and a later direct row upgrades it to direct.
                var resolvedDependency = GetResolvedDependency(dependencyModel.Id.Name, dependencyModel.Id.Version,
                    listAllDependencyV2);
                var idToUse = new PackageIdentifier(dependencyModel.Id.Name, dependencyModel.Id.Version, current.Hierarchy, isDirect);
                if (isDirect && resolvedDependency != null && !resolvedDependency.IsDirect)
                {
                    resolvedDependency.IsDirect = true;
                    listAllDependencyV2.Remove(listAllDependencyV2.FirstOrDefault(x =>
                        x.Id.NodeId == resolvedDependency.Id.NodeId));
                    listAllDependencyV2.Add(resolvedDependency);
                    father = idToUse;
                }
                else if (resolvedDependency == null)
                {
                    listAllDependencyV2.Add(dependencyModel);
                }

                // Direct rows become roots of the tree, while other rows are filed under father,
                // or get no node at all when there is no father.
                if (isDirect)
                {
                    dependencyTree.Add(idToUse, new HashSet<PackageIdentifier>());
                }
                else if (father != null)
                {
                    dependencyTree[father].Add(idToUse);
                    dependencyTree.Add(idToUse, new HashSet<PackageIdentifier>());
                }

                // The father for the next row is chosen now, from that row's depth. When the next
                // row is ignored, the current node becomes the father, so the rows beneath the
                // ignored one attach to this node.
                flatDependencies.TryPeek(out var next);
                if (next != null && next.ShouldBeIgnored)
                {
                    father = idToUse;
                }
                else if (next != null)
                {
                    father = Father(next.Hierarchy, current.Hierarchy, father, idToUse, listHierarchy, dependencyTree);
                }
            }

            return (listAllDependencyV2, dependencyTree);
        }

        /// <summary>
        /// Picks the parent for the next row. A deeper next row gets the current node; a row at the
        /// same depth keeps the current father; a shallower direct row gets null; and a shallower
        /// non-direct row climbs the tree from father.
        /// </summary>
        private static PackageIdentifier Father(
            int nextDependencyHierarchy,
            int currentDependencyHierarchy,
            PackageIdentifier father,
            PackageIdentifier idToUse,
            IEnumerable<int> listHierarchy,
            Dictionary<PackageIdentifier, ISet<PackageIdentifier>> dependencyTree)
        {
            if (nextDependencyHierarchy > currentDependencyHierarchy)
            {
                father = idToUse;
            }
            else if (nextDependencyHierarchy != currentDependencyHierarchy)
            {
                if (!IsDirect(nextDependencyHierarchy, listHierarchy))
                {
                    // The climb stops at a direct node, since that node is a root.
                    if(father.IsDirect) return father;
                    var fatherOfFather = dependencyTree.FirstOrDefault(x => x.Value.Contains(father));
                    // Repeats the test from the depth of father's parent. Example with depths
                    // 0,1,2,3 and then 2: father is the depth-2 node, its parent is the depth-1
                    // node, and that node's depth equals 2? No, 1 is shallower than 2, so the
                    // climb starts from the depth-2 father, finds its depth-1 parent, and at equal
                    // depth returns it as the parent of the new depth-2 row.
                    return Father(nextDependencyHierarchy, father.Hierarchy, fatherOfFather.Key, fatherOfFather.Key,
                        listHierarchy, dependencyTree);
                    
                }

                // A shallower direct row starts a new root, so it has no father.
                father = null;
            }
            

            return father;
        }

        private static ResolvedDependencyV2 GetResolvedDependency(string name, string version,
            IEnumerable<ResolvedDependencyV2> listAllDependencyV2)
        {
            return listAllDependencyV2.FirstOrDefault(x => x.Id.Name == name && x.Id.Version == version);
        }

        private static bool IsDirect(int hierarchy, IEnumerable<int> listHierarchy)
        {
            // Direct means the row sits at the smallest depth in the whole input, which need not
            // be 0.
            return listHierarchy.Min(x => x) == hierarchy;
        }

        private static bool IsTheNextOne(int hierarchy, int currentHierarchy, IEnumerable<int> listHierarchy)
        {
            // True when currentHierarchy is the smallest depth greater than hierarchy. For
            // example, with depths {0,2,5}, the depth after 2 is 5, not 3.
            return listHierarchy.Where(x => x > hierarchy).Select(x => (int?)x).Min() == currentHierarchy;
        }
    }
}
