/*
 * Base contract for package-manager services: their dependency type and an install check.
 */
namespace Peldera.SourceResolver
{
    public interface IDependencyService
    {
        DependencyType DependencyType { get; }

        bool IsInstalled();
    }
}
