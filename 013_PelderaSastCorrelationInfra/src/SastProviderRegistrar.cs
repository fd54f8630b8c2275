using System;
using Autofac;
using Peldera.Logging.Logger;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Registers the SAST results client: <see cref="IClientsProvider"/> and <see cref="ISastProxyProvider"/>,
    /// and, unless one is registered already, an <see cref="ISastServerProvider"/> whose old-results
    /// threshold comes from <see cref="ISastClientConfiguration"/>. The container must hold an
    /// <see cref="ISastClientConfiguration"/>.
    /// </summary>
    public sealed class SastProviderRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(_ => new ClientsProvider())
                .As<IClientsProvider>()
                .SingleInstance();

            builder.Register(ctx => new SastServerProvider(ctx.Resolve<IClientsProvider>(), LogManager.GetLogger(typeof(SastServerProvider)),
                    TimeSpan.FromMinutes(ctx.Resolve<ISastClientConfiguration>().OldResultsThresholdMinutes)))
                .As<ISastServerProvider>()
                .SingleInstance()
                .PreserveExistingDefaults();

            builder.Register(ctx => new SastProxyProvider(ctx.Resolve<ISastServerProvider>(), ctx.Resolve<ISastClientConfiguration>(),
                    LogManager.GetLogger(typeof(SastProxyProvider))))
                .As<ISastProxyProvider>()
                .SingleInstance();
        }
    }
}
