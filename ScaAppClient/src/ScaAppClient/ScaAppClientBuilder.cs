/*
 * Wires the whole client by hand from a configuration, a proxy service and a file-system helper.
 * The constructor turns on logging, creates a single access control client and passes it to one
 * RestClientService that all service clients share, so they all draw from the same token state.
 * The finished facade is exposed through the ScaAppClient property.
 */
using ScaAppClient.FileSystem;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement;
using ScaAppClient.ServiceClients.ProjectManagement;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.ScanService;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaAppClient.ServiceClients.ReportExporter;
using Peldera.Logging;
using Peldera.Logging.Logger;
using Peldera.Logging.Configurations;

namespace ScaAppClient
{
    public class ScaAppClientBuilder
    {
        private readonly IScaAppClientConfiguration _clientConfiguration;
        private readonly IClientProxyService _clientProxyService;
        private readonly RestClientService _restClientService;

        public ScaAppClientBuilder(IScaAppClientConfiguration clientConfiguration, IClientProxyService clientProxyService, IRiskReportFileSystemHelper riskReportFileSystemHelper)
        {
            _clientConfiguration = clientConfiguration;
            _clientProxyService = clientProxyService;

            // Logging is switched on first, at Information level, before the GetCurrentClassLogger
            // calls below.
            LogManager.EnableLogger(new LoggerConfiguration()
                .WriteWithPelderaLogger(level: LogLevelType.Information)
                .Build()
            );

            // This one instance holds the token and credentials; the rest client service, the scan
            // service client and the facade all receive it.
            IAccessControlClient accessControlClient = new AccessControlClient(_clientConfiguration, _clientProxyService);

            _restClientService = new RestClientService(_clientConfiguration.ServerUrl, _clientConfiguration.Timeout, _clientProxyService, accessControlClient, LogManager.GetCurrentClassLogger());

            IProjectManagementServiceClient projectManagementServiceClient = new ProjectManagementServiceClient(_clientConfiguration, _restClientService);
            IRiskManagementServiceClient riskManagementServiceClient = new RiskManagementServiceClient(_clientConfiguration, _restClientService, LogManager.GetCurrentClassLogger());
            IScanServiceClient scanServiceClient = new ScanServiceClient(_clientConfiguration, accessControlClient, _restClientService, riskReportFileSystemHelper, LogManager.GetCurrentClassLogger());
            // The exporter works through the same risk management client and file-system helper
            // that the other service clients use.
            IRiskReportExporter riskReportExporter = new RiskReportExporterService(riskManagementServiceClient, riskReportFileSystemHelper);
            IPolicyManagementServiceClient policyManagementServiceClient = new PolicyManagementServiceClient(_clientConfiguration, _restClientService, LogManager.GetCurrentClassLogger());
            // The facade receives every service client built above and is the only object the
            // builder exposes.
            ScaAppClient = new ScaAppClientService(accessControlClient, scanServiceClient, riskManagementServiceClient, projectManagementServiceClient, riskReportExporter, policyManagementServiceClient);
        }

        public IScaAppClient ScaAppClient { get; }
    }
}
