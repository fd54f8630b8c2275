/*
 * Downloads an image's layers through IDockerHubInteractor. The steps run in order: get a bearer
 * token for the repository, fetch the manifest for the tag, and save the manifest into a per-image
 * folder. Then each distinct layer blob is downloaded and decompressed to "<digest>.tar" in that
 * folder. Every folder and file path is checked to stay under the images folder. Failures are
 * logged rather than rethrown, and the caller gets the layer paths written so far.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DockerHub;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.LayerDownloader
{
    public sealed class LayerDownloaderService : ILayerDownloader
    {
        private readonly IDockerHubInteractor _dockerHubInteractor;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// The manifest JSON is stored under this file name inside the image folder.
        /// </summary>
        private const string ImageManifestFileName = "manifest";

        public LayerDownloaderService(
            IDockerHubInteractor dockerHubInteractor,
            IExtendedLogger logger,
            IFileSystem fileSystem)
        {
            _dockerHubInteractor = dockerHubInteractor;
            _logger = logger;
            _fileSystem = fileSystem;
        }


        public async Task<IEnumerable<string>> DownloadLayers(ResolvedContainerImage image, string imagesPath)
        {
            var downloadedLayers = new List<string>();
            try
            {
                // Official images ("debian") live under "library/" in the registry.
                var imageName = image.ImageName.Contains('/') ? image.ImageName : "library/" + image.ImageName;
                // The raw token response is parsed as JSON and only access_token is kept; that one
                // token is reused for the manifest and every layer.
                var rawToken = await _dockerHubInteractor.GetBearerToken(imageName);
                var token = JsonConvert.DeserializeObject<BearerTokenDto>(rawToken);

                var imagePath = CreateImageFolder(image, imagesPath);

                var manifestPath = Path.Combine(imagePath.Path, ImageManifestFileName);
                var manifestFileContent = await _dockerHubInteractor.DownloadManifest(imageName, image.Tag, token.AccessToken);
                // The manifest is written to disk before its layers are parsed, so it exists even
                // if a layer download fails.
                _fileSystem.WriteFile(manifestPath, manifestFileContent);

                var manifestLayers = JsonConvert.DeserializeObject<ManifestDto>(manifestFileContent);
                // Distinct compares BlobSum alone, so a blob listed several times in fsLayers is
                // downloaded only once.
                foreach (var layer in manifestLayers.Layers.Distinct())
                {
                    var layerFilePath = GetLayerFilePath(layer, imagePath);

                    var rawLayerContent = await _dockerHubInteractor.DownloadLayer(imageName, layer.BlobSum, token.AccessToken);
                    await _fileSystem.DecompressStream(rawLayerContent, layerFilePath);
                    downloadedLayers.Add(layerFilePath);
                }
            }
            catch (WebException e)
            {
                _logger.Warning(e.Message, e);
            }
            catch (System.Exception e)
            {
                _logger.Error(e.Message, e);
            }

            // After a failure this still holds the layers finished before it, possibly none.
            return downloadedLayers;
        }

        private static string GetLayerFilePath(LayerDto layer, DisposableFolder imagePath)
        {
            // The digest algorithm prefix is dropped: "sha256:abc123" becomes "abc123.tar", and a
            // value with no colon is used whole.
            var layerFilename = layer.BlobSum.Split(':').Last() + ".tar";
            var layerFilePath = Path.Combine(imagePath.Path, layerFilename);
            // The blobSum comes from the downloaded manifest. A value that resolves outside the
            // image folder throws InvalidDataException, which the general catch in DownloadLayers
            // logs.
            EnsureInsideFolder(imagePath.Path, layerFilePath);
            return layerFilePath;
        }

        private static void EnsureInsideFolder(string baseFolder, string path)
        {
            // An empty base means the current directory.
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops "/images/app" from accepting "/images/app2". It also
            // makes a path equal to the base itself fail the check.
            var prefix = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            // Ordinal comparison is case-sensitive and checks the fully resolved paths, so ".."
            // segments are already collapsed.
            if (!fullPath.StartsWith(prefix, System.StringComparison.Ordinal))
                throw new InvalidDataException("Path " + path + " is not located inside " + baseFolder);
        }

        private DisposableFolder CreateImageFolder(ResolvedContainerImage image, string imagesPath)
        {
            // Namespaced names become one folder level: "myorg/app" becomes "myorg-app". Official
            // images keep their bare name, because the "library/" prefix is added only to the
            // registry name.
            var normalizedImageName = image.ImageName.Replace('/', '-');
            var imagePath = Path.Combine(imagesPath, normalizedImageName);
            EnsureInsideFolder(imagesPath, imagePath);

            return new DisposableFolder(imagePath, _logger);
        }
    }
}
