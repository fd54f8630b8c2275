/*
 * Returns the first dependency in the result whose Id.Name equals the given name exactly, or the
 * default value when none matches.
 */
using System.Linq;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions
{
    public static class CarthageTreeExtensions
    {
        public static ResolvedDependency FindPackageByName(this DependencyResolutionResult result,
                                                           string name)
        {
            return result
                .GetDependencies()
                .FirstOrDefault(currentDependency => currentDependency.Id.Name == name);
        }
    }
}
