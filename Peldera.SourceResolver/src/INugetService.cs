/*
 * NuGet contract: resolves a project file into a Maybe of its lock file, under a diagnostics scope
 * and optional config path.
 */
using Peldera.Infra;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver
{
    public interface INugetService : IDependencyService
    {
        Maybe<ProjectLockFile> ResolveDependencies(string fullFilePath, IScanMetadataCollectionScope scope, string nugetConfigPath = null);
    }
}
