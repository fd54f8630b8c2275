/*
 * Asynchronous registry client contract: get a bearer token for an image, then pass it to download
 * the image manifest and to stream single layers by blob sum. The token scope defaults to the
 * registry.docker.io service with pull and push.
 */
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.DockerHub
{
    public interface IDockerHubInteractor
    {
        Task<string> GetBearerToken(string imageName, string service = "registry.docker.io", string action = "pull,push");
        Task<string> DownloadManifest(string imageName, string imageTag, string token);
        Task<Stream> DownloadLayer(string imageName, string layerBlobSum, string token);
    }
}
