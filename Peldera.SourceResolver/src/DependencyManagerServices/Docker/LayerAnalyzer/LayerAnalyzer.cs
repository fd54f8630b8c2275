/*
 * Runs every package resolver against one layer tar and appends their results in resolver order. A
 * layer holding several package databases therefore returns all of those package sets, and
 * duplicates across resolvers are kept. Resolvers whose status file is absent contribute nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer
{
    public sealed class LayerAnalyzer : ILayerAnalyzer
    {
        private readonly IEnumerable<ILayerPackageResolver> _resolvers;
        private readonly IExtendedLogger _logger;

        public LayerAnalyzer(
            IEnumerable<ILayerPackageResolver> resolvers,
            IExtendedLogger logger)
        {
            _resolvers = resolvers;
            _logger = logger;
        }

        public IEnumerable<SystemPackageDto> GetPackages(string layerPath)
        {
            // The file name without its extension is used only in log messages.
            var layerFilename = Path.GetFileNameWithoutExtension(layerPath);

            var results = new List<SystemPackageDto>();
            foreach (var resolver in _resolvers)
            {
                _logger.Debug($"Using {resolver} for layer {layerFilename}");

                var resolutionResults = resolver.ResolvePackages(layerPath);
                // A count is logged for every resolver, including a count of zero when its
                // database file is missing.
                _logger.Info($"Found {resolutionResults.Count()} packages for layer {layerFilename}");
                results.AddRange(resolutionResults);
            }

            return results;
        }
    }
}
