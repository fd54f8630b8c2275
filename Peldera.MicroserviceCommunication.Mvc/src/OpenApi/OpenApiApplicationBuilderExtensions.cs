using Microsoft.AspNetCore.Builder;

namespace Peldera.MicroserviceCommunication.OpenApi
{
    /// <summary>
    /// Serves the document registered by AddOpenApiDocument.
    /// </summary>
    public static class OpenApiApplicationBuilderExtensions
    {
        /// <summary>
        /// Serves the JSON at /swagger/v1/swagger.json and a browsing page at /swagger. Put it
        /// before the authentication checks so that the document needs no headers.
        /// </summary>
        public static IApplicationBuilder UseOpenApiDocumentation(this IApplicationBuilder app)
        {
            return app
                .UseSwagger()
                .UseSwaggerUI(options =>
                {
                    options.SwaggerEndpoint($"{OpenApiServiceCollectionExtensions.DocumentName}/swagger.json",
                        OpenApiServiceCollectionExtensions.DocumentName);
                });
        }
    }
}
