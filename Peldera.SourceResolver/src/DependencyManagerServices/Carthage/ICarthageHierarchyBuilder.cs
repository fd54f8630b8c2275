/*
 * Contract that builds a dependency hierarchy from Carthage project files content into a
 * resolution service.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Carthage
{
    public interface ICarthageHierarchyBuilder
    {
        void BuildHierarchy(IDependencyResolutionService dependencyResolution, CarthageProjectFilesContent projectFilesContent);
    }
}
