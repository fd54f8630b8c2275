/*
 * Gradle service contract: an install check per directory and wrapper choice, and dependency
 * resolution for a whole project or one module, optionally ignoring failed dependencies; the
 * wrapper is off by default.
 */
namespace Peldera.SourceResolver
{
    public interface IGradleService : IDependencyService
    {
        bool IsInstalled(string workingDirectory, bool useWrapper);
        DependencyServiceResolutionResult<GradleTextTreeRow> ResolveDependencies(string workingDirectory, bool ignoreFailedDependencies, bool useWrapper = false);
        DependencyServiceResolutionResult<GradleTextTreeRow> ResolveModuleDependencies(string workingDirectory, string moduleName, bool ignoreFailedDependencies,  bool useWrapper = false);
    }
}
