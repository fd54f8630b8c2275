/*
 * Pairs a dependency resolver with the resolve options used for one manifest file.
 */
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class ResolvingConfiguration
    {
        public IDependencyResolver DependencyResolver { get; set; }
        public ResolveOptions ResolveOptions { get; set; }
    }
}
