/*
 * Contract that parses the distribution information at a layer path into a DistributionDto.
 */
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor
{
    public interface IDistributionFileParser
    {
        DistributionDto ParseDistribution(string layerPath);
    }
}
