/*
 * Reads the bearer JWT from the current request's Authorization header and answers claim lookups
 * from it. GetToken parses the header once per request and caches the token in HttpContext.Items,
 * so GetClaimValue and HasToken share one parse. With no HttpContext, no header or a non-bearer
 * scheme, there is no token and lookups return null.
 */
using System;
using System.Linq;
using Peldera.Infra;
using Microsoft.AspNetCore.Http;
using System.IdentityModel.Tokens.Jwt;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public AuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string GetClaimValue(string claimName)
        {
            Ensure.NotNull(nameof(claimName), claimName);
            
            var token = GetToken();
            if (token == null)
            {
                return null;
            }

            // A claim type can appear several times, and all its values are joined with commas,
            // e.g. two permission claims "read" and "write" give "read,write".
            var claimValues = token.Claims.Where(x => x.Type == claimName).Select(x => x.Value).ToArray();
            if (!claimValues.Any())
            {
                return null;
            }
            
            return String.Join(",", claimValues);
        }

        public bool HasToken()
        {
            return GetToken() != null;
        }

        private JwtSecurityToken GetToken()
        {
            if (_httpContextAccessor.HttpContext == null)
            {
                return null;
            }

            // Cache key shared with the Add below; looking it up first keeps Add from throwing on
            // a second call in the same request.
            if (_httpContextAccessor.HttpContext.Items.TryGetValue("jwt-security-token", out var cached))
            {
                return (JwtSecurityToken) cached; 
            }
            
            var tokenString = ExtractTokenString();
            if (tokenString.IsNullOrWhitespace())
            {
                return null;
            }
            
            var tokenHandler = new JwtSecurityTokenHandler();
            var token = tokenHandler.ReadJwtToken(tokenString);
            
            _httpContextAccessor.HttpContext.Items.Add("jwt-security-token", token);
            return token;
        }

        private string ExtractTokenString()
        {
            var authorizationHeader = _httpContextAccessor.HttpContext?.Request?.Headers?["Authorization"];
            if (authorizationHeader is null || authorizationHeader.Value.Count == 0)
            {
                return null;
            }
            
            // More than one Authorization value throws rather than picking one.
            if (authorizationHeader.Value.Count > 1)
            {
                throw new InvalidOperationException($"Authorization header has multiple values ({authorizationHeader.Value.Count})");
            }

            var value = authorizationHeader.Value;
            if (!value.ToString().StartsWith("bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            
            // Takes the text after the first space, e.g. "Bearer abc.def" gives "abc.def".
            return value[0].Split(" ")[1];
        }
    }
}
