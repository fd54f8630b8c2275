/*
 * How a NuGet dependency relates to the project: transitive, direct, or project.
 */
namespace Peldera.SourceResolver
{
    public enum NugetDependencyType
    {
        Transitive,
        Direct,
        Project
    }
}
