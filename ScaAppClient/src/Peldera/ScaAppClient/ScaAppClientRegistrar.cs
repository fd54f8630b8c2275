/*
 * Autofac module that registers the given configuration instance and each client and helper type
 * as a single instance. Because AccessControlClient is a singleton, every service client shares
 * one cached token and one set of stored credentials, so a single AuthenticateAsync call covers
 * all of them.
 */
using Autofac;

namespace Peldera.ScaAppClient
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
			// The configuration can be resolved both as IScaAppClientConfiguration and as its
			// concrete type.
			builder.RegisterInstance(_scaAppClientConfiguration).As<IScaAppClientConfiguration>().AsSelf();
			builder.RegisterType<AccessControlClient>().As<IAccessControlClient>().SingleInstance();
			builder.RegisterType<ScanServiceClient>().As<IScanServiceClient>().SingleInstance();
			builder.RegisterType<RiskManagementServiceClient>().As<IRiskManagementServiceClient>().SingleInstance();
			builder.RegisterType<ProjectManagementServiceClient>().As<IProjectManagementServiceClient>().SingleInstance();
			builder.RegisterType<PolicyManagementServiceClient>().As<IPolicyManagementServiceClient>().SingleInstance();
			builder.RegisterType<RiskReportExporterService>().As<IRiskReportExporter>().SingleInstance();
			builder.RegisterType<RiskReportFileSystemHelper>().As<IRiskReportFileSystemHelper>().SingleInstance();
		}
	}
}
