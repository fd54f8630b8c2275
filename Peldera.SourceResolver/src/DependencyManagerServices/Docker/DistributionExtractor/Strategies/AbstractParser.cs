/*
 * Base for distribution parsers. Each subclass names one file inside the layer tar and two
 * regexes. ParseDistribution reads that file with IFileSystem.GetFileFromTar and takes capture
 * group 1 of the first match of each regex. A missing or empty file throws FileNotFoundException,
 * and a file where either regex fails throws InvalidOsFileException; DistributionExtractor catches
 * both types and falls through to its next parser.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;
using Peldera.SourceResolver.Exceptions;
using System.IO;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor.Strategies
{
    public abstract class AbstractParser : IDistributionFileParser
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        /// <summary>
        /// Group 1 of the first match becomes the distribution name.
        /// </summary>
        protected abstract Regex DistributionRegex { get; }

        /// <summary>
        /// Group 1 of the first match becomes the version.
        /// </summary>
        protected abstract Regex VersionRegex { get; }

        protected abstract string TargetFile { get; }

        protected AbstractParser(
            IFileSystem fileSystem,
            IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        /// <summary>
        /// Gives the concrete subclass name, which DistributionExtractor writes into its debug log.
        /// </summary>
        public override string ToString() => GetType().Name ?? "";

        public DistributionDto ParseDistribution(string layerPath)
        {
            var sourceFile = _fileSystem.GetFileFromTar(layerPath, TargetFile);
            // Empty content is treated the same as an absent file.
            if (string.IsNullOrEmpty(sourceFile))
                throw new FileNotFoundException("Could not find " + TargetFile + " in " + layerPath);

            var distMatch = DistributionRegex.Match(sourceFile);
            var versionMatch = VersionRegex.Match(sourceFile);
            // Both values must be present; a file with only one of them is rejected as a whole.
            if (!distMatch.Success || !versionMatch.Success)
                throw new InvalidOsFileException("Invalid " + TargetFile + " file found in " + layerPath);

            var distribution = distMatch.Groups[1].Value;
            var version = versionMatch.Groups[1].Value;

            var result = new DistributionDto(distribution, version);
            _logger.Debug($"Found distribution {result}");

            return result;
        }

    }
}
