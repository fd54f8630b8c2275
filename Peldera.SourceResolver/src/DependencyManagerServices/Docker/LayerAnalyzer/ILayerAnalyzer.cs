/*
 * Contract that lists the system packages found in an image layer at a given path.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer
{
    public interface ILayerAnalyzer
    {
        IEnumerable<SystemPackageDto> GetPackages(string layerPath);
    }
}
