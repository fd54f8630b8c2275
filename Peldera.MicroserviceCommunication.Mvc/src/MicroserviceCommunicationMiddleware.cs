/*
 * Rejects requests whose caller identity is missing or not allowed before they reach the rest of
 * the pipeline. Health endpoints skip the check; otherwise the authentication type decides whether
 * tenant and user ids are required. Any AuthenticationException, from here or further down, is
 * turned into a 401 JSON response with type authentication-failure.
 */
using System;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public class MicroserviceCommunicationMiddleware : IMiddleware
    {
        private readonly IExtendedLogger _logger;
        private readonly ICurrentAuthenticationProvider _currentAuthenticationProvider;

        public MicroserviceCommunicationMiddleware(IExtendedLogger logger, ICurrentAuthenticationProvider currentAuthenticationProvider)
        {
            _logger = logger;
            _currentAuthenticationProvider = currentAuthenticationProvider;
        }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            try
            {
                // Verification happens before next, so a rejected request never reaches the
                // endpoint; the try also covers next, which is why downstream authentication
                // failures are answered here rather than by the error-handling middleware.
                VerifyAuthentication(context);
                await next(context);
            }
            catch (AuthenticationException authenticationException)
            {
                _logger.Warning($"Unauthenticated request: {authenticationException.Message}", authenticationException);
                context.Response.StatusCode = 401;
                await context.Response.WriteAsync(
                    JsonSerializer.Serialize(new
                    {
                        type = "authentication-failure",
                        message = authenticationException.Message,
                    })
                );
            }
        }

        private void VerifyAuthentication(HttpContext context)
        {
            // Health paths are exempt from every check below.
            if (IsHealthEndpoint(context))
            {
                return;
            }
        
            var authenticationType = _currentAuthenticationProvider.GetAuthenticationType();
            if (authenticationType.IsNullOrWhitespace())
            {
                throw new AuthenticationException($"Header [{MicroserviceCommunicationHeaders.AuthenticationType}] is required");
            }

            // A user caller must have both tenant and user ids, taken from token claims or
            // headers.
            if (authenticationType == AuthenticationTypes.User)
            {
                VerifyUserAuthentication(context);
            }
            else if (authenticationType == AuthenticationTypes.Service)
            {
                // Service may come from the provider's default rather than from the header; that
                // still passes but is logged as a warning.
                if (context.Request.Headers[MicroserviceCommunicationHeaders.AuthenticationType].IsNullOrEmpty())
                {
                    _logger.Warning("Missing authentication type, defaulting to \"service\" - fix the client code ASAP");
                }
            }
            else
            {
                // Any other value, e.g. an unrecognised header string, is rejected.
                throw new AuthenticationException($"Header [{MicroserviceCommunicationHeaders.AuthenticationType}] must equal to [{AuthenticationTypes.Service}] or [{AuthenticationTypes.User}]");
            }
        }

        private bool IsHealthEndpoint(HttpContext context)
        {
            // Matches paths that start with /health or /api/health, e.g. /api/health/live, but not
            // /v1/health.
            return Regex.IsMatch((string) context.Request.Path, "^(?:/api)?/health");
        }

        private void VerifyUserAuthentication(HttpContext context)
        {
            // Tenant is checked first, so a request lacking both ids reports only the tenant
            // error.
            if (_currentAuthenticationProvider.GetTenantId().IsNullOrEmpty())
            {
                throw new AuthenticationException($"Header [{MicroserviceCommunicationHeaders.TenantId}] is required when authentication type is [{AuthenticationTypes.User}]");
            }

            if (_currentAuthenticationProvider.GetUserId().IsNullOrEmpty())
            {
                throw new AuthenticationException($"Header [{MicroserviceCommunicationHeaders.UserId}] is required when authentication type is [{AuthenticationTypes.User}]");
            }
        }
    }
}
