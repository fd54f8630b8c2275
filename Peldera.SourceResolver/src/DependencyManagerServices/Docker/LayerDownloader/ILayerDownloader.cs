/*
 * Contract that downloads an image's layers under an images folder, returning their paths
 * asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerDownloader
{
    public interface ILayerDownloader
    {
        Task<IEnumerable<string>> DownloadLayers(ResolvedContainerImage image, string imagesPath);
    }
}
