namespace Peldera.SourceResolver
{
    /// <summary>
    /// Carries the dependency type associated with a resolver.
    /// </summary>
    public sealed class DependencyResolverMetadata
    {
        public DependencyType DependencyType { get; set; }
    }
}
