/*
 * Describes which file patterns a resolver handles and its dependency type.
 */
namespace Peldera.SourceResolver
{
    public interface IDependencyResolutionConfiguration
    {
        ScanFilePattern SupportedFilePatterns { get; }
        DependencyType DependencyType { get; }
    }
}
