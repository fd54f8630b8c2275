/*
 * Holds resolved dependencies both as a nested tree and as a flat list; the two counts are plain
 * settable values, not computed from the collections.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi
{
    public class MavenDependenciesTree
    {
        public ICollection<HierarchicalMavenDependencyNode> HierarchicalDependencies { get; set; }
        public ICollection<MavenDependencyNode> FlatDependencies { get; set; }
        public int DependenciesCount { get; set; }
        public int FailedResolutionsCount { get; set; }
    }
}
