using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer.Strategies
{
    /// <summary>
    /// Base for resolvers that read one package database file from a layer tar and pair each
    /// package name with the version line of its own entry.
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
            // Each name is paired with the first version found between its own match and the next
            // package match; an entry without a version line gets an empty version.
            for (var i = 0; i < packageMatches.Count; i++)
            {
                var package = packageMatches[i].Groups[1].Value.Trim();
                var entryEnd = i + 1 < packageMatches.Count ? packageMatches[i + 1].Index : statusFileContent.Length;
                var versionMatch = versionMatches
                    .FirstOrDefault(m => m.Index > packageMatches[i].Index && m.Index < entryEnd);
                var version = versionMatch?.Groups[1].Value.Trim() ?? "";
                var systemPackage = new SystemPackageDto(package, version);

                _logger.Debug($"Found package {systemPackage}");
                results.Add(systemPackage);
            }

            return results;
        }

        private string GetStatusFileContent(string layerPath) => _fileSystem.GetFileFromTar(layerPath, StatusFile);
    }
}
