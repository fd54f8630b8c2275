/*
 * An Autofac module that wires the client's services into a container. The configuration object
 * given at construction is registered as a ready-made instance. The access control, scan, risk,
 * project and policy clients are each registered against their interfaces. So are the REST and
 * proxy services, the report exporter and the file system helper, all as single instances. Adding
 * this module lets these registered types receive their constructor dependencies from the
 * container.
 */
using Autofac;
using ScaAppClient.FileSystem;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement;
using ScaAppClient.ServiceClients.ProjectManagement;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.ScanService;

namespace ScaAppClient
{
    public sealed class ScaAppClientRegistrar : Module
    {
        private readonly IScaAppClientConfiguration _scaAppClientConfiguration;

        public ScaAppClientRegistrar(IScaAppClientConfiguration scaAppClientConfiguration)
        {
            _scaAppClientConfiguration = scaAppClientConfiguration;
        }

        protected override void Load(ContainerBuilder builder)
        {
            // Registered both as the interface and as its own type, so both resolve to the same
            // supplied object.
            builder.RegisterInstance(_scaAppClientConfiguration).As<IScaAppClientConfiguration>().AsSelf();

            // SingleInstance gives one shared object per container, so every consumer of a given
            // interface sees the same instance and its state.
            builder.RegisterType<AccessControlClient>().As<IAccessControlClient>().SingleInstance();
            builder.RegisterType<RestClientService>().As<IRestClientService>().SingleInstance();
            builder.RegisterType<ClientProxyService>().As<IClientProxyService>().SingleInstance();
            builder.RegisterType<ScanRunnerClient>().As<IScanRunnerClient>().SingleInstance();
            builder.RegisterType<RiskManagementServiceClient>().As<IRiskManagementServiceClient>().SingleInstance();
            builder.RegisterType<ProjectManagementServiceClient>().As<IProjectManagementServiceClient>()
                .SingleInstance();
            builder.RegisterType<PolicyManagementServiceClient>().As<IPolicyManagementServiceClient>()
                .SingleInstance();
            builder.RegisterType<RiskReportExporterService>().As<IRiskReportExporter>().SingleInstance();
            builder.RegisterType<RiskReportFileSystemHelper>().As<IRiskReportFileSystemHelper>().SingleInstance();
        }
    }
}
