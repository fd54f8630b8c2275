using Autofac;
using Peldera.Logging.Logger;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Registers the SAST results client: <see cref="IClientsProvider"/> and <see cref="ISastProxyProvider"/>.
    /// The container must hold an <see cref="ISastClientConfiguration"/> and an <see cref="ISastServerProvider"/>,
    /// whose old-results threshold the caller chooses.
    /// </summary>
    public sealed class SastProviderRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(_ => new ClientsProvider())
                .As<IClientsProvider>()
                .SingleInstance();

            builder.Register(ctx => new SastProxyProvider(ctx.Resolve<ISastServerProvider>(), ctx.Resolve<ISastClientConfiguration>(),
                    LogManager.GetLogger(typeof(SastProxyProvider))))
                .As<ISastProxyProvider>()
                .SingleInstance();
        }
    }
}
