/*
 * Opens a logging scope for the whole request, carrying its id, path, method, URL, origin,
 * platform and account type and the caller's authentication type, tenant and user. The scope stays
 * open while the rest of the pipeline runs, so every log written downstream is enriched.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public class LogContextEnrichmentMiddleware : IMiddleware
    {
        private readonly IExtendedLoggerEnricher _loggerEnricher;
        private readonly ICurrentAuthenticationProvider _currentAuthenticationProvider;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public LogContextEnrichmentMiddleware(IExtendedLoggerEnricher loggerEnricher, ICurrentAuthenticationProvider currentAuthenticationProvider, IHttpContextAccessor httpContextAccessor)
        {
            _loggerEnricher = loggerEnricher;
            _currentAuthenticationProvider = currentAuthenticationProvider;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Registered after the authentication check, so rejected requests never reach this point.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            // The using declaration disposes the enrichment only after next completes, including
            // when it throws.
            using var _ = EnrichLogWithRequestContext();
            await next(context);
        }

        private System.IDisposable EnrichLogWithRequestContext()
        {
            // Values are read once, before the endpoint runs; RequestId comes from the incoming
            // header only and is an empty string when absent, and tenant or user may be null.
            var enrichment = new Dictionary<string, object>
            {
                {"RequestId", _httpContextAccessor.GetRequestHeaderValue(MicroserviceCommunicationHeaders.RequestId)},
                {"RequestPath", _httpContextAccessor.HttpContext.Request.Path.ToString()},
                {"RequestMethod", _httpContextAccessor.HttpContext.Request.Method},
                {"RequestUrl", _httpContextAccessor.HttpContext.Request.GetDisplayUrl()},
                {"RequestOrigin", _httpContextAccessor.GetRequestHeaderValue(MicroserviceCommunicationHeaders.RequestOrigin)},
                {"AuthenticationType", _currentAuthenticationProvider.GetAuthenticationType()},
                {"TenantId", _currentAuthenticationProvider.GetTenantId()},
                {"UserId", _currentAuthenticationProvider.GetUserId()},
                {"Platform", _httpContextAccessor.GetRequestHeaderValue(MicroserviceCommunicationHeaders.Platform)},
                {"AccountType", _httpContextAccessor.GetRequestHeaderValue(MicroserviceCommunicationHeaders.AccountType)},
            };

            // The returned handle is owned and disposed by InvokeAsync.
            return _loggerEnricher.Enrich(enrichment);
        }
    }
}
