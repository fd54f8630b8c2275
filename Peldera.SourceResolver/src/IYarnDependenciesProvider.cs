/*
 * Yarn lock parsing in two forms: one returns the dependencies, the other takes a resolution
 * service and returns nothing.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IYarnDependenciesProvider
    {
        IEnumerable<ResolvedDependencyV1> ParseYarnLockFile(string dirPath);
        void ParseYarnLockFile(IDependencyResolutionService dependencyResolutionService, string dirPath);
    }
}
