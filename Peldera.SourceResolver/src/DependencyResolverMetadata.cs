namespace Peldera.SourceResolver
{
    /// <summary>
    /// Carries the kind of dependencies a resolver handles.
    /// </summary>
    public sealed class DependencyResolverMetadata
    {
        public DependencyUsage DependencyType { get; set; }
    }

    /// <summary>
    /// Whether a resolver handles the dependencies a project runs with, those of its tooling, or
    /// both.
    /// </summary>
    public enum DependencyUsage
    {
        Runtime,
        Tooling,
        RuntimeAndTooling
    }
}
