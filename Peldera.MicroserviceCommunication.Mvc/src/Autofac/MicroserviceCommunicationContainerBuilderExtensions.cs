using Autofac;
using Microsoft.AspNetCore.Http;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using Peldera.MicroserviceCommunication.Mvc.ErrorHandling;

namespace Peldera.MicroserviceCommunication.Mvc.Autofac
{
    /// <summary>
    /// Registration of the service-communication parts in an Autofac container.
    /// </summary>
    public static class MicroserviceCommunicationContainerBuilderExtensions
    {
        /// <summary>
        /// Registers the REST client that calls other services, with outgoing headers taken from
        /// the current HTTP request (only a new request id when there is none, as in a
        /// command-line program), and the parts that UseMicroserviceCommunicationMiddlewares
        /// resolves in a service. The REST executor needs an IExtendedLogger from the container.
        /// </summary>
        public static ContainerBuilder RegisterMicroserviceCommunication(this ContainerBuilder builder)
        {
            // REST client (Peldera.MicroserviceCommunication).
            builder.RegisterType<RestSharpClientCreator>().As<IRestSharpClientCreator>().SingleInstance();
            builder.RegisterType<RestSharpRequestFactory>().As<IRestSharpRequestFactory>().SingleInstance();
            builder.RegisterType<RestSharpRequestExecutor>().As<IRestSharpRequestExecutor>().SingleInstance();
            builder.RegisterType<MicroserviceRestClient>().As<IMicroserviceRestClient>().SingleInstance();

            // Headers of the current request; an accessor the host registered earlier is kept.
            builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance()
                .PreserveExistingDefaults();
            builder.RegisterType<HttpContextRequestHeadersCreator>().As<IRequestHeadersCreator>().SingleInstance();

            // Who the current request is made by.
            builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>();
            builder.RegisterType<HttpCurrentAuthenticationProvider>().As<ICurrentAuthenticationProvider>();

            // Middlewares, which ASP.NET Core resolves per request by their own type.
            builder.RegisterType<DefaultErrorsResolver>().As<IErrorsResolver>().SingleInstance()
                .PreserveExistingDefaults();
            builder.RegisterType<ErrorHandlingMiddleware>().AsSelf();
            builder.RegisterType<MicroserviceCommunicationMiddleware>().AsSelf();
            builder.RegisterType<LogContextEnrichmentMiddleware>().AsSelf();

            return builder;
        }
    }
}
