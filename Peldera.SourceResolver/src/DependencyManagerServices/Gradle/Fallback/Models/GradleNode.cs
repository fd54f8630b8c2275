/*
 * Mutable tree node holding a name, a back-link to its parent and an ordered child list; Children
 * exposes that live list as a read-only view.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Models
{
    public sealed class GradleNode
    {
        private GradleNode _parent;
        private List<GradleNode> _children;

        public string Name { get; }

        /// <summary>
        /// The parent argument only sets the back-link. The node does not appear among the parent's
        /// children until AppendChildNode is called, and that call also resets the link.
        /// </summary>
        public GradleNode(string name, GradleNode parent = null)
        {
            Name = name;
            _parent = parent;
            _children = new List<GradleNode>();
        }

        public void AppendChildNode(GradleNode node)
        {
            _children ??= new List<GradleNode>();
            _children.Add(node);
            node._parent = this;
        }

        public GradleNode GetParent() => _parent;

        public IReadOnlyCollection<GradleNode> Children => _children.AsReadOnly();
    }
}
