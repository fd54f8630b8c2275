/*
 * Builds a resolution configuration with one Maven entry per manifest found among the scanned
 * relative paths. Each entry is keyed by its relative path and carries options with the
 * base-directory-combined manifest path.
 */
using Peldera.Common;
using Peldera.Infra;
using Peldera.SourceResolver;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldera.SourceResolver
{
    public sealed class MavenResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IConfigurationFileProvider _configurationFileProvider;

        public MavenResolveOptionsAnalyzer(IConfigurationFileProvider configurationFileProvider)
        {
            _configurationFileProvider = configurationFileProvider;
        }

        public DependencyResolutionConfiguration GenerateResolveOptions(
            IReadOnlyCollection<string> relativeFilePaths,
            string baseDirectory,
            ScanArguments clientScanArguments)
        {
            var resolveOptions = new DependencyResolutionConfiguration();

            // The configuration file path is looked up once per base directory and shared by every
            // manifest entry.
            var configFileFullPath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, Maven.ConfigurationFileName);
            foreach (var manifestFilePath in GetManifests(relativeFilePaths))
            {
                resolveOptions.FileResolveConfigurations.Add(manifestFilePath, new ResolvingConfiguration
                {
                    ResolveOptions = new MavenResolveOptions(Path.Combine(baseDirectory, manifestFilePath), configFileFullPath)
                });
            }

            return resolveOptions;
        }

        private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
        {
            // Compares only the final path segment, ignoring case, so a manifest in any
            // subdirectory matches Maven.ManifestFileName.
            return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Maven.ManifestFileName));
        }
    }
}
