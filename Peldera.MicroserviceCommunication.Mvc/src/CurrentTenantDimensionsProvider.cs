/*
 * Builds the tenant, user and client dimensions attached to telemetry for the current request.
 * Tenant and user come from the authentication provider and the rest come straight from request
 * headers; any value that is absent becomes "missing".
 */
using System.Collections.Generic;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public class CurrentTenantDimensionsProvider : ICurrentTenantDimensionsProvider
    {
        /// <summary>
        /// Placeholder so that every dimension key always has a non-empty value.
        /// </summary>
        private const string DefaultValue = "missing";
        
        private readonly ICurrentAuthenticationProvider _currentAuthenticationProvider;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentTenantDimensionsProvider(ICurrentAuthenticationProvider currentAuthenticationProvider, IHttpContextAccessor httpContextAccessor)
        {
            _currentAuthenticationProvider = currentAuthenticationProvider;
            _httpContextAccessor = httpContextAccessor;
        }

        public IDictionary<string, string> GetDimensions()
        {
            // The null-conditional tolerates a provider that was not injected, and a null id from
            // the provider also falls back to the placeholder.
            return new Dictionary<string, string>
            {
                {"TenantId", _currentAuthenticationProvider?.GetTenantId() ?? DefaultValue},
                {"UserId", _currentAuthenticationProvider?.GetUserId() ?? DefaultValue},
                {"RequestOrigin", GetHeaderValue(MicroserviceCommunicationHeaders.RequestOrigin)},
                {"AccountType", GetHeaderValue(MicroserviceCommunicationHeaders.AccountType)},
                {"Platform", GetHeaderValue(MicroserviceCommunicationHeaders.Platform)},
            };
        }

        private string GetHeaderValue(string headerKey)
        {
            // The extension returns an empty string, not null, when the header or context is
            // absent, hence the empty check.
            var headerValue = _httpContextAccessor.GetRequestHeaderValue(headerKey);
            if (!string.IsNullOrEmpty(headerValue))
            {
                return headerValue;
            }

            return DefaultValue;
        }
    }
}
