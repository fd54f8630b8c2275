/*
 * Answers who is calling for the current request, preferring claims in the bearer token and
 * falling back to the service-to-service identity headers. Authentication type, tenant, user,
 * permissions, teams and username all follow that order, and list values are split on commas.
 */
using System.Collections.Generic;
using Peldera.Infra;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public class HttpCurrentAuthenticationProvider : ICurrentAuthenticationProvider
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public HttpCurrentAuthenticationProvider(IHttpContextAccessor httpContextAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        /// <summary>
        /// A bearer token always means user authentication, even if the authentication type header
        /// says otherwise; without a token an explicit header wins, else service is assumed.
        /// </summary>
        public string GetAuthenticationType()
        {
            if (_authorizationTokenAccessor.HasToken())
            {
                return AuthenticationTypes.User;
            }

            var authenticationType = _httpContextAccessor.GetRequestAuthenticationHeaderValue(MicroserviceCommunicationHeaders.AuthenticationType);
            if (!authenticationType.IsNullOrWhitespace())
            {
                return authenticationType;
            }
            
            return AuthenticationTypes.Service;
        }
        
        public string GetTenantId()
        {
            // Claim first; the header is consulted only when the token is absent or lacks the
            // claim, since GetClaimValue returns null in both cases.
            return _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.TenantId) ?? _httpContextAccessor.GetRequestAuthenticationHeaderValue(MicroserviceCommunicationHeaders.TenantId);
        }

        public string GetUserId()
        {
            return _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.UserId) ?? _httpContextAccessor.GetRequestAuthenticationHeaderValue(MicroserviceCommunicationHeaders.UserId);
        }

        public IReadOnlyCollection<string> GetPermissions()
        {
            var permissions = _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Permissions)
                    ?? _httpContextAccessor.GetRequestAuthenticationHeaderValue(MicroserviceCommunicationHeaders.Permissions);
            if (permissions != null)
            {
                // Splits the joined claim values back out, e.g. "read,write" gives ["read",
                // "write"].
                return permissions.Split(",");
            }

            return new string[0];
        }

        public IReadOnlyCollection<string> GetUserTeams()
        {
            var teams = _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Teams)
                ?? _httpContextAccessor.GetRequestAuthenticationHeaderValue(MicroserviceCommunicationHeaders.Teams);
            // A blank or whitespace teams value yields an empty list.
            if (!teams.IsNullOrWhitespace())
            {
                return teams.Split(',');
            }
                
            return new string[0];
        }

        public string GetUsername()
        {
            return _authorizationTokenAccessor.GetClaimValue(AuthorizationTokenClaims.Username) ?? _httpContextAccessor.GetRequestAuthenticationHeaderValue(MicroserviceCommunicationHeaders.Username);
        }

        /// <summary>
        /// Header only; the origin is never taken from the token, and a missing header gives an
        /// empty string.
        /// </summary>
        public string GetRequestOrigin()
        {
            return _httpContextAccessor.GetRequestHeaderValue(MicroserviceCommunicationHeaders.RequestOrigin);
        }
    }
}
