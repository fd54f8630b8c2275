using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.Model;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Chooses the NuGet settings file for each manifest. A settings file inside the repository
    /// applies to manifests under its directory, and the configured settings file applies to the
    /// rest.
    /// </summary>
    public sealed class NugetResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        private readonly IConfigurationFileProvider _configurationFileProvider;

        public NugetResolveOptionsAnalyzer(IConfigurationFileProvider configurationFileProvider)
        {
            _configurationFileProvider = configurationFileProvider;
        }

        public DependencyResolutionConfiguration GenerateResolveOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory, ScanArguments clientScanArguments)
        {
            var resolveOptions = new DependencyResolutionConfiguration();

            string configurationFilePath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, Peldera.Common.Nuget.ConfigurationFileName);

            // The file name match is exact and case sensitive.
            // Shallower settings files are handled first so that a nearer one replaces them.
            foreach (string nugetFile in relativeFilePaths.Where(e => Path.GetFileName(e).Equals(Peldera.Common.Nuget.ConfigurationFileName)).OrderBy(e => (Path.GetDirectoryName(e) ?? string.Empty).Length))
            {
                string nugetFileDirectory = Path.GetDirectoryName(nugetFile) ?? string.Empty;
                // A manifest matches when it lies in this directory or below it. A settings file at
                // the root has an empty directory and matches every manifest.
                IEnumerable<string> manifests = GetManifests(relativeFilePaths).Where(e => PathUtil.IsSameOrSubDirectory(Path.GetDirectoryName(e) ?? string.Empty, nugetFileDirectory));
                string fullFilePath = Path.Combine(baseDirectory, nugetFile);

                foreach (string manifest in manifests)
                {
                    // A nearer settings file replaces one assigned by an earlier, shallower match.
                    resolveOptions.FileResolveConfigurations[manifest] = new ResolvingConfiguration { ResolveOptions = new NugetResolveOptions(Maybe<string>.Set(fullFilePath)) };
                }
            }

            // The configured settings file is only a fallback and never replaces one found in the
            // repository.
            if (configurationFilePath != null)
            {
                foreach (string manifest in GetManifests(relativeFilePaths))
                {
                    if (!resolveOptions.FileResolveConfigurations.TryGetValue(manifest, out _))
                    {
                        resolveOptions.FileResolveConfigurations.Add(manifest, new ResolvingConfiguration { ResolveOptions = new NugetResolveOptions(Maybe<string>.Set(configurationFilePath)) });
                    }
                }
            }

            return resolveOptions;
        }

        private static IEnumerable<string> GetManifests(IReadOnlyCollection<string> relativeFilePaths)
        {
            return relativeFilePaths.Where(e => Peldera.Common.Nuget.ManifestFilePattern.IsMatchingAnyPattern(e));
        }
    }
}
