/*
 * A dependency node that also carries its own child nodes, so that a whole tree can be nested.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi
{
    public class HierarchicalMavenDependencyNode : MavenDependencyNode
    {
        public ICollection<HierarchicalMavenDependencyNode> NestedDependencies { get; set; }
    }
}
