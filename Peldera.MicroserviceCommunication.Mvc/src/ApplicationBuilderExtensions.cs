/*
 * Plugs the shared request pipeline into an app: OpenAPI documentation first, then error handling,
 * authentication checking and log-context enrichment, in that order.
 */
using Peldera.MicroserviceCommunication.Mvc.ErrorHandling;
using Peldera.MicroserviceCommunication.OpenApi;
using Microsoft.AspNetCore.Builder;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public static class ApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseMicroserviceCommunicationMiddlewares(this IApplicationBuilder app)
        {
            // Order matters, because error handling wraps every middleware registered after it.
            return app
                .UseOpenApiDocumentation()
                .UseMiddleware<ErrorHandlingMiddleware>()
                .UseMiddleware<MicroserviceCommunicationMiddleware>()
                .UseMiddleware<LogContextEnrichmentMiddleware>();
        }
    }
}
