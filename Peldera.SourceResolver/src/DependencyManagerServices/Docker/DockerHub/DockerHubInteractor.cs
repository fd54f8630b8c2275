/*
 * Fetches a registry bearer token for one image repository, then fetches that image's manifest and
 * layer blobs using the token. The token endpoint's response body comes back as raw text, and the
 * caller extracts the access token to pass to the other two methods. Before each request, the
 * manifest and layer methods put the token on the shared client's default Authorization header. A
 * non-200 response from any of the three calls throws WebException instead of returning content.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Web;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.ScanConfiguration;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.DockerHub
{
    public sealed class DockerHubInteractor : IDockerHubInteractor
    {
        private readonly HttpClient.IHttpClient _httpClient;
        private readonly Peldera.Logging.Abstractions.Interfaces.IExtendedLogger _logger;
        private readonly string _tokenUrl;
        private readonly string _registryUrl;

        /// <summary>
        /// A registry address in the configuration serves both the tokens and the images.
        /// </summary>
        public DockerHubInteractor(HttpClient.IHttpClient httpClient, IExtendedLogger logger, IResolutionConfiguration configuration)
        {
            _httpClient = httpClient;
            _logger = logger;
            // Trailing slashes are trimmed so that appending "/token" or "/v2/..." never produces
            // a double slash; a null setting stays null and falls through to the defaults.
            var registryUrl = configuration.DockerRegistryUrl?.TrimEnd('/');
            // Without a configured address, tokens and images come from two different public
            // hosts: the Docker Hub auth service and the hub registry.
            _tokenUrl = string.IsNullOrEmpty(registryUrl) ? "https://auth.docker.io" : registryUrl;
            _registryUrl = string.IsNullOrEmpty(registryUrl) ? "https://registry.hub.docker.com" : registryUrl;
        }

        /// <summary>
        /// The scope has the form "repository:name:action", URL-encoded; with the defaults,
        /// "repository:library/ubuntu:pull,push".
        /// </summary>
        public async Task<string> GetBearerToken(string imageName, string service = "registry.docker.io", string action = "pull,push")
        {
            var scope = string.Join(':', "repository", imageName, action);
            // Only the scope is URL-encoded; its colons, slash and comma become escapes, while
            // service goes into the query unchanged.
            var query = $"service={service}&scope={HttpUtility.UrlEncode(scope)}";
            var url = new Uri(_tokenUrl + "/token?" + query);
            _logger.Debug("Get access token for " + imageName);

            var response = await _httpClient.GetAsync(url);
            // Any status other than 200 throws WebException, which the downloader logs as a
            // warning.
            if (response.StatusCode is not HttpStatusCode.OK)
                throw new WebException("Could not retrieve bearer token for imageName: " + imageName);

            // The JSON body is returned unparsed; the layer downloader deserializes it into
            // BearerTokenDto.
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> DownloadManifest(string imageName, string imageTag, string token)
        {
            // Name and tag go into the path unencoded, so "library/ubuntu" keeps its slash as a
            // path separator.
            var url = new Uri($"{_registryUrl}/v2/{imageName}/manifests/{imageTag}");
            // The token is set on the shared client's default headers, so it applies to every
            // later request through that client until replaced.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token);

            _logger.Debug("Downloading manifest for " + imageName + ":" + imageTag);
            var response = await _httpClient.GetAsync(url);
            if (response.StatusCode is not HttpStatusCode.OK)
                throw new WebException("Could not retrieve manifest for imageName: " + imageName + " with tag " + imageTag);

            return await response.Content.ReadAsStringAsync();
        }

        public async Task<Stream> DownloadLayer(string imageName, string layerDigest, string token)
        {
            // The digest, such as "sha256:ab12", is placed in the blob path exactly as the
            // manifest lists it.
            var url = new Uri($"{_registryUrl}/v2/{imageName}/blobs/{layerDigest}");
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", token);

            _logger.Debug("Downloading layer " + layerDigest + " for " + imageName);
            var response = await _httpClient.GetAsync(url);
            if (response.StatusCode is not HttpStatusCode.OK)
                throw new WebException("Could not retrieve layer: " + layerDigest + " for imageName " + imageName);

            // The caller owns the returned stream.
            return await response.Content.ReadAsStreamAsync();
        }

    }

}
