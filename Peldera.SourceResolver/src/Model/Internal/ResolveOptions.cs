/*
 * Holds the dependency type to resolve with, fixed at construction.
 */
namespace Peldera.SourceResolver.Model.Internal
{
    public class ResolveOptions
    {
        public ResolveOptions(DependencyType dependencyType)
        {
            DependencyType = dependencyType;
        }
        
        public DependencyType DependencyType { get; }
    }
}
