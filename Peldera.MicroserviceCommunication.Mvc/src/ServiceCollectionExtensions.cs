/*
 * Registers the OpenAPI document services through AddOpenApiDocument and returns the collection
 * for chaining.
 */
using Peldera.MicroserviceCommunication.OpenApi;
using Microsoft.Extensions.DependencyInjection;

namespace Peldera.MicroserviceCommunication.Mvc
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddMicroserviceCommunication(this IServiceCollection services)
        {
            return services.AddOpenApiDocument();
        }
    }
}
