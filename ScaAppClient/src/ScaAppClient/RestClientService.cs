/*
 * Hands out REST clients that carry authorization from the access control client and the proxy
 * from the proxy service. CreateRestClient wraps the shared microservice client with a token and
 * installs a factory that gives each RestClient the proxy. CreateHttpClient instead builds a plain
 * RestClient for one base address, setting the proxy and the authorization header as a default
 * header.
 */
using System.Threading.Tasks;
using Peldera.MicroserviceCommunication.ApiClient;
using RestSharp;
using ScaAppClient.ServiceClients.AccessControl;
using Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

namespace ScaAppClient
{
    public class RestClientService : IRestClientService
    {
        private readonly IClientProxyService _clientProxyService;
        private readonly IAccessControlClient _accessControlClient;
        private readonly IMicroserviceRestClient _microserviceRestClient;

        public RestClientService( IMicroserviceRestClient microserviceRestClient, IAccessControlClient accessControlClient, IClientProxyService clientProxyService)
        {
            _microserviceRestClient = microserviceRestClient;
            _accessControlClient = accessControlClient;
            _clientProxyService = clientProxyService;
        }

        public async Task<IMicroserviceRestClientState> CreateRestClient()
        {
            // A token is requested on each call, so each returned state carries the token current
            // at that moment.
            var authToken = await _accessControlClient.GetAuthorizationTokenAsync();
            var restClientState = _microserviceRestClient.UseAuthorization(authToken);
            // Replacing the factory routes every RestClient this state builds through
            // RestClientFactory, so each one gets the proxy.
            restClientState.Options.RestClientFactory = RestClientFactory;
            return restClientState;
        }

        public async Task<RestClient> CreateHttpClient(string baseAddress)
        {
            var httpClient = new RestClient(baseAddress)
            {
                Proxy = _clientProxyService.GetClientProxy()
            };
            var (key, value) = await _accessControlClient.GetAuthorizationHeaderAsync();
            httpClient.AddDefaultHeader(key, value);
            return httpClient;
        }
        
        /// <summary>
        /// GetClientProxy is called for each new client, and Proxy is null when no proxy is
        /// configured.
        /// </summary>
        private RestClient RestClientFactory(string baseUrl)
        {
            return new RestClient(baseUrl)
            {
                Proxy = _clientProxyService.GetClientProxy()
            };
        }
    }
}
