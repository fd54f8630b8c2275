using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;

namespace Peldera.MicroserviceCommunication.OpenApi
{
    /// <summary>
    /// Registers the OpenAPI document of a service (Swashbuckle).
    /// </summary>
    public static class OpenApiServiceCollectionExtensions
    {
        /// <summary>
        /// Name of the one document a service describes itself in.
        /// </summary>
        public const string DocumentName = "v1";

        /// <summary>
        /// Describes the service's controllers and endpoints in one document titled after the
        /// entry assembly.
        /// </summary>
        public static IServiceCollection AddOpenApiDocument(this IServiceCollection services)
        {
            var assemblyName = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();

            services.AddEndpointsApiExplorer();
            services.AddSwaggerGen(options =>
            {
                options.SwaggerDoc(DocumentName, new OpenApiInfo
                {
                    Title = assemblyName.Name,
                    Version = assemblyName.Version?.ToString() ?? DocumentName
                });
            });

            return services;
        }
    }
}
