/*
 * Builds the headers to forward on outgoing calls from the incoming request, either the full
 * identity and correlation set or just the request id. Matching is case-insensitive, empty values
 * are dropped, and a fresh request id is added whenever none came in.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public class HttpContextRequestHeadersCreator : IRequestHeadersCreator
    {
        /// <summary>
        /// Authorization is included, so the downstream service receives the same bearer token.
        /// </summary>
        private static readonly string[] HeaderNames =
        {
            MicroserviceCommunicationHeaders.AuthenticationType,
            MicroserviceCommunicationHeaders.RequestId,
            MicroserviceCommunicationHeaders.RequestOrigin,
            MicroserviceCommunicationHeaders.TenantId,
            MicroserviceCommunicationHeaders.UserId,
            MicroserviceCommunicationHeaders.Permissions,
            MicroserviceCommunicationHeaders.Username,
            MicroserviceCommunicationHeaders.Teams,
            MicroserviceCommunicationHeaders.AccountType,
            MicroserviceCommunicationHeaders.Platform,
            MicroserviceCommunicationHeaders.LicenseExpirationDate,
            "Authorization"
        };
        
        private readonly IHttpContextAccessor _httpContextAccessor;

        public HttpContextRequestHeadersCreator(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Dictionary<string, string> CreateAllHeaders()
        {
            return CreateHeaders(HeaderNames);
        }

        /// <summary>
        /// Only the request id, or a generated one if the request has none.
        /// </summary>
        public Dictionary<string, string> CreateCorrelationHeaders()
        {
            return CreateHeaders(MicroserviceCommunicationHeaders.RequestId);
        }

        private Dictionary<string, string> CreateHeaders(params string[] headerNamesToCopy)
        {
            var headers = new Dictionary<string, string>();
            if (_httpContextAccessor.HttpContext != null)
            {
                // Keys take the spelling used in the list, e.g. an incoming "authorization" header
                // is stored as "Authorization", which lets the case-sensitive ContainsKey below
                // find the request id.
                headers = _httpContextAccessor
                    .HttpContext
                    .Request
                    .Headers
                    .Where(x => headerNamesToCopy.Contains(x.Key, StringComparer.OrdinalIgnoreCase) && !string.IsNullOrEmpty(x.Value))
                    .ToDictionary(x => headerNamesToCopy.First(n => string.Equals(n, x.Key, StringComparison.OrdinalIgnoreCase)), x => (string) x.Value);
            }

            // Without an HttpContext, or without the header, the result still carries a newly
            // generated GUID request id.
            if (!headers.ContainsKey(MicroserviceCommunicationHeaders.RequestId))
            {
                headers.Add(MicroserviceCommunicationHeaders.RequestId, Guid.NewGuid().ToString());
            }
            
            return headers;
        }
    }
}
