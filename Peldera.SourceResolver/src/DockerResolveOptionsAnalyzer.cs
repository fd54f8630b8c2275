/*
 * Builds Docker resolve options for each given relative path that matches the shared container
 * pattern, keyed by that relative path. Paths that don't match are skipped, so input with no
 * matches yields an empty configuration. Each entry stores the path joined to the base directory.
 * For example, a matching docker/app under /repo is stored as /repo/docker/app.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldera.SourceResolver
{
    public sealed class DockerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths,
            string baseDirectory, ScanArguments clientScanArguments)
        {
            var result = new DependencyResolutionConfiguration();

            foreach (string relativeFilePath in GetManifests(relativeFilePaths))
            {
                result.FileResolveConfigurations.Add(
                    relativeFilePath,
                    new ResolvingConfiguration
                    {
                        ResolveOptions = new DockerResolveOptions(Path.Combine(baseDirectory, relativeFilePath))
                    });
            }

            return result;
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths) =>
            relativeFilePaths.Where(filePath => Common.Docker.ContainerScanFilePattern.IsMatchingAnyPattern(filePath));
    }
}
