/*
 * Obtains an OAuth bearer token from the authentication server, caches it, and hands it out as an
 * Authorization header. AuthenticateAsync must complete before GetAuthorizationHeaderAsync,
 * because it stores the credentials and the first token that the header method reads. When the
 * cached token has expired, the header method runs the same password grant again with the stored
 * credentials.
 */
using System.Threading.Tasks;
using Peldera.Infra;
using Newtonsoft.Json;
using RestSharp;

namespace Peldera.ScaAppClient
{
	public sealed class AccessControlClient : IAccessControlClient
	{
		private const string TokenEndpointPath = "identity/connect/token";
		private const string OAuthScope = "sca_api";
		private const string ClientId = "sca_resource_owner";

		private readonly RestClient _restClient;
		private AccessControlToken _accessControlToken;
		private AccessControlCredentials _accessControlCredentials;

		public AccessControlClient(IScaAppClientConfiguration clientConfiguration)
		{
			_restClient = new RestClient(clientConfiguration.AuthenticationServerUrl);
			// This client only calls the token endpoint, so every request it sends carries a
			// form-encoded body.
			_restClient.AddDefaultHeader("content-type", "application/x-www-form-urlencoded");
		}

		public async Task AuthenticateAsync(AccessControlCredentials accessControlCredentials)
		{
			Ensure.NotNull(nameof(accessControlCredentials), accessControlCredentials);

			// The credentials are stored before the request is sent, so they are kept for later
			// renewals even if this attempt throws.
			_accessControlCredentials = accessControlCredentials;
			await AuthenticateResourceOwnerAsync();
		}

		public async Task<(string headerName, string headerValue)> GetAuthorizationHeaderAsync()
		{
			if (_accessControlToken.IsActive())
			{
				return GenerateTokenAuthorizationHeader();
			}
			
			// No refresh token is involved: renewal repeats the full password grant through
			// AuthenticateAsync.
			await RefreshTokenAsync();
			return GenerateTokenAuthorizationHeader();
		}

		private async Task AuthenticateResourceOwnerAsync()
		{
			IRestRequest restRequest = CreateResourceOwnerGrantRequest(_accessControlCredentials.Username,
				_accessControlCredentials.Password, _accessControlCredentials.Tenant);

			IRestResponse restResponse = await _restClient.ExecuteAsync(restRequest);

			if (!restResponse.IsSuccessful)
			{
				throw new AuthenticationFailedException(restResponse.StatusCode);
			}

			var accessControlToken = JsonConvert.DeserializeObject<AccessControlToken>(restResponse.Content);

			// A success status is not enough. The body must also carry a non-blank token whose
			// type is exactly "Bearer", compared case-sensitively; otherwise the raw body goes
			// into the exception message.
			if (accessControlToken.AccessToken.IsNullOrWhitespace() || accessControlToken.TokenType != "Bearer")
			{
				throw new UnexpectedAuthenticationResponseException(restResponse.Content);
			}

			// The token is assigned only after validation, so a failed attempt leaves any earlier
			// token in place.
			_accessControlToken = accessControlToken;
		}

		private Task RefreshTokenAsync()
		{
			return AuthenticateAsync(_accessControlCredentials);
		}

		private static IRestRequest CreateResourceOwnerGrantRequest(string username, string password, string tenant)
		{
			var restRequest = new RestRequest(TokenEndpointPath, Method.POST);
			restRequest.AddParameter("grant_type", "password");
			restRequest.AddParameter("scope", OAuthScope);
			restRequest.AddParameter("client_id", ClientId);
			restRequest.AddParameter("username", username);
			restRequest.AddParameter("password", password);
			// The tenant is sent in acr_values, so tenant "acme" becomes "Tenant:acme".
			restRequest.AddParameter("acr_values", $"Tenant:{tenant}");
			return restRequest;
		}

		private (string headerName, string headerValue) GenerateTokenAuthorizationHeader()
		{
			return ("Authorization", $"Bearer {_accessControlToken.AccessToken}");
		}
	}
}
