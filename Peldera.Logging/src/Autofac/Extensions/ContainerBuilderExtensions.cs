using Autofac;

namespace Peldera.Logging.Autofac.Extensions
{
    /// <summary>
    /// Registration of the extended loggers in an Autofac container.
    /// </summary>
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Gives every reflection-built component that asks for an IExtendedLogger in its
        /// constructor a logger named after its own class, whatever the order of registration.
        /// Components resolving IExtendedLogger directly get a default logger unless one was
        /// registered before. IExtendedLoggerEnricher is served by the log-context enricher unless
        /// one was registered before.
        /// </summary>
        public static ContainerBuilder RegisterExtendedLoggerModule(this ContainerBuilder builder)
        {
            builder.RegisterModule<ExtendedLoggerModule>();

            return builder;
        }
    }
}
