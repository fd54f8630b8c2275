/*
 * Obtains OAuth bearer tokens from the authentication server with a resource-owner password grant
 * and hands them out as an Authorization header or as the raw token. AuthenticateAsync stores the
 * credentials and fetches the first token; both getters reuse the cached token while it is active
 * and otherwise repeat the same password grant with the stored credentials. AuthenticateAsync has
 * to run before either getter, since both read the cached token first.
 */
using System.Net;
using System.Threading.Tasks;
using Peldera.Infra;
using Newtonsoft.Json;
using RestSharp;
using ScaAppClient.Exceptions;

namespace ScaAppClient.ServiceClients.AccessControl
{
    public sealed class AccessControlClient : IAccessControlClient
    {
        private const string TokenEndpointPath = "identity/connect/token";
        private const string OAuthScope = "sca_api";
        private const string ClientId = "sca_resource_owner";

        private readonly IRestClient _restClient;

        private AccessControlToken _accessControlToken;
        /// <summary>
        /// Kept so that an expired token can be replaced without the caller supplying credentials
        /// again.
        /// </summary>
        private AccessControlCredentials _accessControlCredentials;

        public AccessControlClient(IScaAppClientConfiguration clientConfiguration, IClientProxyService clientProxyService)
        {
            _restClient = new RestClient(clientConfiguration.AuthenticationServerUrl);

            // A proxy is applied only when an Https or Http proxy is configured.
            if (clientConfiguration.Proxies != null && (clientConfiguration.Proxies.ContainsKey(Peldera.SourceResolver.ProxyType.HTTPS) || clientConfiguration.Proxies.ContainsKey(Peldera.SourceResolver.ProxyType.HTTP)))
            {
                _restClient.Proxy = clientProxyService.GetClientProxy();
            }

            // The token endpoint takes form fields, so every request carries this content type.
            _restClient.AddDefaultHeader("content-type", "application/x-www-form-urlencoded");
        }

        public async Task AuthenticateAsync(AccessControlCredentials accessControlCredentials)
        {
            Ensure.NotNull(nameof(accessControlCredentials), accessControlCredentials);
            // Credentials are stored before the request, so a later refresh reuses them even if
            // this first grant throws.
            _accessControlCredentials = accessControlCredentials;
            await AuthenticateResourceOwnerAsync();
        }

        public async Task<(string, string)> GetAuthorizationHeaderAsync()
        {
            // A token whose remaining seconds have reached zero or below counts as inactive and
            // triggers a fresh grant.
            if (_accessControlToken.IsActive())
            {
                return GenerateTokenAuthorizationHeader();
            }

            // There is no refresh-token grant here: a refresh is a full password grant that
            // replaces the cached token.
            await RefreshTokenAsync();

            return GenerateTokenAuthorizationHeader();
        }

        public async Task<string> GetAuthorizationTokenAsync()
        {
            // Same cache rule as the header getter, but returns the bare token string without the
            // "Bearer " prefix.
            if (_accessControlToken.IsActive())
            {
                return _accessControlToken.AccessToken;
            }

            await RefreshTokenAsync();

            return _accessControlToken.AccessToken;
        }

        private async Task AuthenticateResourceOwnerAsync()
        {
            var request = CreateResourceOwnerGrantRequest(_accessControlCredentials.Username, _accessControlCredentials.Password, _accessControlCredentials.Tenant);
            var response = await _restClient.ExecuteAsync(request);

            // Any non-success status ends here, and the previously cached token is left as it was.
            if (!response.IsSuccessful)
            {
                throw new AuthenticationFailedException(response.StatusCode);
            }

            var accessControlToken = JsonConvert.DeserializeObject<AccessControlToken>(response.Content);

            // A success response is accepted only with a non-blank access token of type exactly
            // "Bearer"; otherwise the cached token stays unchanged.
            if (accessControlToken.AccessToken.IsNullOrWhitespace() || accessControlToken.TokenType != "Bearer")
            {
                throw new UnexpectedAuthenticationResponseException(response.Content);
            }

            _accessControlToken = accessControlToken;
        }

        private Task RefreshTokenAsync()
        {
            return AuthenticateAsync(_accessControlCredentials);
        }

        /// <summary>
        /// Builds the password grant: grant type, scope and client id are fixed, and the tenant
        /// travels in acr_values, e.g. tenant t1 gives "Tenant:t1".
        /// </summary>
        private static IRestRequest CreateResourceOwnerGrantRequest(string username, string password, string tenant)
        {
            RestRequest restRequest = new RestRequest(TokenEndpointPath, Method.POST);
            restRequest.AddParameter("grant_type", "password");
            restRequest.AddParameter("scope", OAuthScope);
            restRequest.AddParameter("client_id", ClientId);
            restRequest.AddParameter("username", username);
            restRequest.AddParameter("password", password);
            restRequest.AddParameter("acr_values", "Tenant:" + tenant);
            return restRequest;
        }

        /// <summary>
        /// Returns a header name and value pair, e.g. token abc gives ("Authorization", "Bearer
        /// abc").
        /// </summary>
        private (string, string) GenerateTokenAuthorizationHeader()
        {
            return ("Authorization", "Bearer " + _accessControlToken.AccessToken);
        }
    }
}
