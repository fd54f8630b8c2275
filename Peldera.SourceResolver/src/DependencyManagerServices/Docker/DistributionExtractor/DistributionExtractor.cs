/*
 * Finds the OS distribution of a layer tar by trying each registered file parser in order and
 * keeping the first non-null result. The result is formatted as "name:version". A missing file is
 * logged as a warning and an invalid file as an error, and in both cases the next parser is tried.
 * If nothing succeeds, the method returns an empty string; any other exception type passes to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor
{
    public sealed class DistributionExtractor : IDistributionExtractor
    {
        private readonly IEnumerable<IDistributionFileParser> _fileParsers;
        private readonly IExtendedLogger _logger;

        public DistributionExtractor(IEnumerable<IDistributionFileParser> fileParsers, IExtendedLogger logger)
        {
            _fileParsers = fileParsers;
            _logger = logger;
        }

        public string GetDistribution(string layerPath)
        {
            // A null or empty path returns at once, without consulting any parser or writing a log
            // entry.
            if (string.IsNullOrEmpty(layerPath))
                return string.Empty;

            var layerFilename = Path.GetFileNameWithoutExtension(layerPath);
            foreach (var parser in _fileParsers)
            {
                _logger.Debug($"Using {parser} for layer {layerFilename}");
                try
                {
                    var distribution = parser.ParseDistribution(layerPath);
                    // A null result is not an error, so the loop just moves on to the next parser.
                    if (distribution != null)
                        return FormatDistribution(distribution);
                }
                catch (FileNotFoundException e)
                {
                    _logger.Warning(e.Message, e);
                }
                catch (InvalidOsFileException e)
                {
                    _logger.Error(e.Message, e);
                }
            }

            // Reached when every parser threw one of the caught exceptions or returned null, or
            // when there are no parsers.
            _logger.Error("Could not find distribution for layer: " + layerPath);
            return string.Empty;
        }

        /// <summary>
        /// Only the name is lowercased: Name "Ubuntu" and Version "20.04" give "ubuntu:20.04".
        /// </summary>
        private string FormatDistribution(DistributionDto dist) => dist.Name.ToLower() + ":" + dist.Version;
    }
}
