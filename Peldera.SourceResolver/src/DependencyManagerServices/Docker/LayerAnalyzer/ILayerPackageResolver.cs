/*
 * Contract that resolves system packages from a layer already extracted at the given path.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer
{
    public interface ILayerPackageResolver
    {
        IEnumerable<SystemPackageDto> ResolvePackages(string extractedLayerPath);
    }
}
