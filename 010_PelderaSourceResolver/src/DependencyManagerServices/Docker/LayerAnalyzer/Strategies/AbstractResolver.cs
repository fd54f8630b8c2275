using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer.Strategies
{
    /// <summary>
    /// Base for resolvers that read one package database file from a layer tar and pair package
    /// names with versions by match order.
    /// </summary>
    public abstract class AbstractResolver : ILayerPackageResolver
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        protected abstract Regex PackageRegex { get; }

        protected abstract Regex VersionRegex { get; }

        protected abstract string StatusFile { get; }

        protected AbstractResolver(
            IFileSystem fileSystem,
            IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public override string ToString() => GetType().Name ?? "";

        /// <summary>
        /// A missing or empty status file gives an empty sequence, not an error.
        /// </summary>
        public IEnumerable<SystemPackageDto> ResolvePackages(string extractedLayerPath)
        {
            var statusFileContent = GetStatusFileContent(extractedLayerPath);

            if (!string.IsNullOrEmpty(statusFileContent))
                return ParseStatusFile(statusFileContent);

            return Enumerable.Empty<SystemPackageDto>();
        }

        private IEnumerable<SystemPackageDto> ParseStatusFile(string statusFileContent)
        {
            var results = new List<SystemPackageDto>();

            var packageMatches = PackageRegex.Matches(statusFileContent);
            var versionMatches = VersionRegex.Matches(statusFileContent);
            // The i-th name is paired with the i-th version, so every package entry must carry
            // exactly one version line in the same order; fewer version matches than package
            // matches throws an index error.
            for (var i = 0; i < packageMatches.Count; i++)
            {
                var package = packageMatches[i].Groups[1].Value.Trim();
                var version = versionMatches[i].Groups[1].Value.Trim();
                var systemPackage = new SystemPackageDto(package, version);

                _logger.Debug($"Found package {systemPackage}");
                results.Add(systemPackage);
            }

            return results;
        }

        private string GetStatusFileContent(string layerPath) => _fileSystem.GetFileFromTar(layerPath, StatusFile);
    }
}
