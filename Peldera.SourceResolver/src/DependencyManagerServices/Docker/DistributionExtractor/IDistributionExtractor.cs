/*
 * Contract returning, as a string, the distribution identified at an image layer path.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor
{
    public interface IDistributionExtractor
    {
        string GetDistribution(string layerPath);
    }
}
