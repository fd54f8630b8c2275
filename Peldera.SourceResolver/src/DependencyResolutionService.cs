/*
 * Collects resolved dependencies and parent–child links reported during a resolution run and turns
 * them into a result, either as a tree of paths (V2) or as a flat list (V1). Each dependency is
 * keyed by the hash code from ResolvedDependencyComparerWithoutNodeId, so the caller's node id
 * plays no part in identity. _internalGuids maps that key to an internal node Guid,
 * _convertedGuids maps the caller's node id to the key, and _dependenciesInfos keeps each node's
 * children and direct flag. Callers add dependencies and children, may mark direct ones and set
 * the status fields, then call an End method. ResetDependencyResolution replaces all of this state
 * for the next run.
 */
using Peldera.Infra;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver
{
    public sealed class DependencyResolutionService : IDependencyResolutionService
    {
        private string _packageManagerFile;
        private ResolvingModuleType _resolvingModuleType;
        private DependencyResolverStatus _dependencyResolverStatus;
        private string _message;
        private Dictionary<Guid, DependenciesInformation> _dependenciesInfos;
        /// <summary>
        /// Holds only the clones stored by AddDependency, each carrying its internal node id. A
        /// child known only through AddChildDependency gets a node and an info entry but no item
        /// here.
        /// </summary>
        private HashSet<ResolvedDependencyV2> _resolvedDependencies;
        private Dictionary<Guid, int> _convertedGuids;
        private Dictionary<int, Guid> _internalGuids;
        private ResolvedDependencyComparerWithoutNodeId _dependenciesComparer;

        /// <summary>
        /// The predicate sees the stored clones, not the caller's objects. IsDirect is part of the
        /// comparer's hash, so setting it gives the dependency a new key. TryAdd records that new
        /// key against the same node id, so later lookups of the direct variant find this node, and
        /// the old non-direct key still maps to it as well.
        /// </summary>
        public void MarkDependenciesAsDirect(Func<ResolvedDependency, bool> isDirectDependency)
        {
            var directDependencies = _resolvedDependencies.Where(resolvedDependency => isDirectDependency(resolvedDependency));
            foreach (var directDependency in directDependencies)
            {
                directDependency.IsDirect = true;
                // This indexer cannot miss, because AddDependency creates an info entry for every
                // item it puts into _resolvedDependencies.
                _dependenciesInfos[directDependency.Id.NodeId].SetAsDirect();

                var keyHashCode = _dependenciesComparer.GetHashCode(directDependency);
                _internalGuids.TryAdd(keyHashCode, directDependency.Id.NodeId);
            }
        }

        public DependencyResolutionService()
        {
            InitProperties();
        }

        /// <summary>
        /// Swaps every collection for a new one and restores the defaults, exactly as the
        /// constructor does.
        /// </summary>
        public void ResetDependencyResolution() => InitProperties();

        /// <summary>
        /// Returns the internal node id by trying three lookups in order. An existing content key
        /// gives its node; failing that, a node already assigned to the caller's node id is reused;
        /// otherwise a fresh Guid is created.
        /// </summary>
        public Guid AddDependency(ResolvedDependencyV2 dependency)
        {
            var keyHashCode = _dependenciesComparer.GetHashCode(dependency);
            // Example: a dependency first added with caller id X and content hash H1 gets node N.
            // A later call with id X but changed content (hash H2) misses on H2, GetInternalGuid
            // then follows X→H1→N, and N is reused.
            if (!_internalGuids.TryGetValue(keyHashCode, out var nodeId))
                nodeId = GetInternalGuid(dependency);

            var managedDependency = CloneDependency(nodeId, dependency);
            // When the set already holds an equal item, judged by ResolvedDependencyV2's own
            // equality, the node id is returned and none of the maps change.
            if (!_resolvedDependencies.Add(managedDependency))
                return nodeId;

            // TryAdd keeps the first node for a key and the first key for a caller id, so repeated
            // adds never overwrite an earlier mapping.
            _internalGuids.TryAdd(keyHashCode, managedDependency.Id.NodeId);
            _convertedGuids.TryAdd(dependency.Id.NodeId, keyHashCode);

            // The entry may already exist if the node was first met as a child in
            // AddChildDependency; in that case its recorded children are kept.
            if (!_dependenciesInfos.ContainsKey(managedDependency.Id.NodeId))
                _dependenciesInfos.Add(managedDependency.Id.NodeId, new DependenciesInformation());

            if (managedDependency.IsDirect)
                _dependenciesInfos[managedDependency.Id.NodeId].SetAsDirect();

            return nodeId;
        }

        public void AddChildDependency(ResolvedDependencyV2 parentDependency, ResolvedDependencyV2 childDependency)
        {
            var parentKeyHashCode = _dependenciesComparer.GetHashCode(parentDependency);
            var childKeyHashCode = _dependenciesComparer.GetHashCode(childDependency);

            // A parent whose key was never registered is ignored without error. The parent must
            // therefore be added, marked or seen as a child before its children are linked.
            if (!_internalGuids.TryGetValue(parentKeyHashCode, out var parentNodeId))
                return;

            // An unknown child gets a node id here, registered under both its key and its caller
            // id. A later AddDependency with the same content reuses that node and stores it in
            // _resolvedDependencies.
            if (!_internalGuids.TryGetValue(childKeyHashCode, out var childNodeId))
            {
                childNodeId = GetInternalGuid(childDependency);
                var managedDependency = CloneDependency(childNodeId, childDependency);
                _internalGuids.Add(childKeyHashCode, managedDependency.Id.NodeId);
                _convertedGuids.TryAdd(childDependency.Id.NodeId, childKeyHashCode);
            }
            // Every key in _internalGuids points to a node that has an info entry, so this indexer
            // finds the parent.
            _dependenciesInfos[parentNodeId].Children.Add(childNodeId);

            if (!_dependenciesInfos.ContainsKey(childNodeId))
                _dependenciesInfos.Add(childNodeId, new DependenciesInformation());
        }

        /// <summary>
        /// Matches by content key alone and ignores node ids, so a dependency known only as a child
        /// also counts.
        /// </summary>
        public bool ContainEquivalentOfDependency(ResolvedDependencyV2 dependency)
        {
            var keyHashCode = _dependenciesComparer.GetHashCode(dependency);
            return _internalGuids.ContainsKey(keyHashCode);
        }

        public DependencyResolverStatus GetDependencyResolverStatus() =>
            _dependencyResolverStatus;

        public void SetPackageManagerFile(string packageManagerFile) =>
            _packageManagerFile = packageManagerFile;

        public void SetResolvingModuleType(ResolvingModuleType resolvingModuleType) =>
            _resolvingModuleType = resolvingModuleType;

        public void SetDependencyResolverStatus(DependencyResolverStatus dependencyResolverStatus) =>
            _dependencyResolverStatus = dependencyResolverStatus;

        public void SetMessage(string message) =>
            _message = message;

        /// <summary>
        /// Dependencies and paths are returned only if at least one stored dependency is direct.
        /// Otherwise both are null, but file, module type, status and message are still reported.
        /// </summary>
        public DependencyResolutionResult EndDependencyResolution()
        {
            var hasDirectDependencies = _resolvedDependencies.Any(p => p.IsDirect);
            return hasDirectDependencies ?
                new DependencyResolutionResultV2(_resolvedDependencies, BuildDependenciesPath())
                {
                    PackageManagerFile = _packageManagerFile,
                    ResolvingModuleType = _resolvingModuleType,
                    DependencyResolverStatus = _dependencyResolverStatus,
                    Message = _message
                } :
                new DependencyResolutionResultV2(null, null)
                {
                    PackageManagerFile = _packageManagerFile,
                    ResolvingModuleType = _resolvingModuleType,
                    DependencyResolverStatus = _dependencyResolverStatus,
                    Message = _message
                };
        }

        /// <summary>
        /// Follows the same direct-dependency rule as EndDependencyResolution but builds the flat
        /// V1 list. Without a direct dependency, the parameterless V1 result is returned.
        /// </summary>
        public DependencyResolutionResult EndDependencyResolutionOldTree()
        {
            var hasDirectDependencies = _resolvedDependencies.Any(p => p.IsDirect);
            return hasDirectDependencies ?
                new DependencyResolutionResultV1(ResolvedDependenciesOldTree())
                {
                    PackageManagerFile = _packageManagerFile,
                    ResolvingModuleType = _resolvingModuleType,
                    DependencyResolverStatus = _dependencyResolverStatus,
                    Message = _message
                } :
                new DependencyResolutionResultV1()
                {
                    PackageManagerFile = _packageManagerFile,
                    ResolvingModuleType = _resolvingModuleType,
                    DependencyResolverStatus = _dependencyResolverStatus,
                    Message = _message
                };
        }

        private void InitProperties()
        {
            _packageManagerFile = string.Empty;
            _convertedGuids = new Dictionary<Guid, int>();
            _internalGuids = new Dictionary<int, Guid>();
            _resolvingModuleType = ResolvingModuleType.Unknown;
            _resolvedDependencies = new HashSet<ResolvedDependencyV2>();
            _dependenciesComparer = new ResolvedDependencyComparerWithoutNodeId();
            _dependenciesInfos = new Dictionary<Guid, DependenciesInformation>();
            // A new run starts as ShouldNotBeResolved with an Unknown module type until the
            // setters change them.
            _dependencyResolverStatus = DependencyResolverStatus.ShouldNotBeResolved;
            _message = string.Empty;
        }

        /// <summary>
        /// Builds the stored copy under the internal node id. Children are rebuilt as
        /// ChildDependencyId values from name and version only, and every other field is passed on
        /// as given.
        /// </summary>
        private static ResolvedDependencyV2 CloneDependency(Guid nodeId, ResolvedDependencyV2 dependency)
        {
            var children = dependency.Children.Select(child => new ChildDependencyId(child.Name, child.Version)).ToList();
            return new ResolvedDependencyV2(nodeId,
                dependency.Id.Name,
                dependency.Id.Version,
                dependency.IsDirect,
                dependency.IsDevelopment,
                dependency.ResolvingModuleType,
                dependency.IsPluginDependency,
                dependency.IsTestDependency,
                dependency.AdditionalData,
                children,
                dependency.TargetFrameworks);
        }

        /// <summary>
        /// Returns the node already assigned to this caller node id, or a fresh Guid if that id has
        /// not been seen. Every key in _convertedGuids was written next to a matching
        /// _internalGuids entry, so the indexer finds it.
        /// </summary>
        private Guid GetInternalGuid(ResolvedDependency dependency)
        {
            if (!_convertedGuids.TryGetValue(dependency.Id.NodeId, out var keyHashCode))
                return Guid.NewGuid();

            return _internalGuids[keyHashCode];
        }

        /// <summary>
        /// Roots are the info entries flagged direct, whether by AddDependency or by
        /// MarkDependenciesAsDirect.
        /// </summary>
        private IEnumerable<KeyValuePair<Guid, DependenciesInformation>> GetRootDependencies() =>
            _dependenciesInfos.Where(p => p.Value.IsDirect);

        private Dictionary<Guid, DependencyPath> BuildDependenciesPath()
        {
            var result = new Dictionary<Guid, DependencyPath>();
            foreach (var (nodeId, dependencyInformation) in GetRootDependencies())
            {
                // The root seeds the visited set, so a descendant that points back to it ends as
                // an empty leaf.
                var previousGuids = new HashSet<Guid> {nodeId};

                result.Add(nodeId, BuildDependencyPath(dependencyInformation.Children, previousGuids));
            }

            return result;
        }

        /// <summary>
        /// Expands the tree depth-first. previousGuids holds only the nodes on the current path:
        /// each is added before recursing and removed after. A node met again on the same path
        /// becomes an empty leaf, which ends cycles, while a node shared by separate branches is
        /// expanded in each. Example: A→B→A under root A gives A:{B:{A:{}}}.
        /// </summary>
        private DependencyPath BuildDependencyPath(IEnumerable<Guid> children, ISet<Guid> previousGuids)
        {
            var result = new DependencyPath();
            foreach (var nodeId in children)
            {
                _dependenciesInfos.TryGetValue(nodeId, out var dependenciesInformation);
                // Child ids that have no info entry are left out of the tree.
                if (dependenciesInformation == null)
                    continue;

                if (previousGuids.Contains(nodeId))
                {
                    result.Children.Add(nodeId, new DependencyPath());
                    continue;
                }

                previousGuids.Add(nodeId);
                result.Children.Add(nodeId, BuildDependencyPath(dependenciesInformation.Children, previousGuids));
                previousGuids.Remove(nodeId);
            }

            return result;
        }

        /// <summary>
        /// Flattens every stored dependency into a V1 entry and resolves each child Guid by a
        /// linear search of _resolvedDependencies. The cost is stored count × children × stored
        /// count. Children known only through AddChildDependency are not in that set, so they are
        /// dropped.
        /// </summary>
        private IEnumerable<ResolvedDependencyV1> ResolvedDependenciesOldTree()
        {
            var resolvedDependencies = new List<ResolvedDependencyV1>();
            foreach (var resolvedDependency in _resolvedDependencies)
            {
                var children = new List<ResolvedDependencyId>();
                foreach (var childGuid in _dependenciesInfos[resolvedDependency.Id.NodeId].Children)
                {
                    var child = _resolvedDependencies.FirstOrDefault(d => d.Id.NodeId == childGuid);
                    if (child != null)
                        children.Add(new ResolvedDependencyId(child.Id.Name, child.Id.Version, child.Id.NodeId));
                }
                resolvedDependencies.Add(CreateResolvedDependencyV1(resolvedDependency, children));
            }

            return resolvedDependencies;
        }

        /// <summary>
        /// Copies the fields into V1 shape, keeping the internal node id inside Id, and attaches
        /// the resolved child ids.
        /// </summary>
        private static ResolvedDependencyV1 CreateResolvedDependencyV1(ResolvedDependency resolvedDependency,
            List<ResolvedDependencyId> children)
        {
            return new ResolvedDependencyV1(resolvedDependency.Id,
                resolvedDependency.IsDirect,
                resolvedDependency.IsDevelopment,
                resolvedDependency.ResolvingModuleType,
                resolvedDependency.IsPluginDependency,
                resolvedDependency.IsTestDependency,
                resolvedDependency.AdditionalData,
                resolvedDependency.TargetFrameworks)
            {
                Children = children
            };
        }
    }
}
