/*
 * A facade that runs a dependency-analysis scan through the service clients injected into it. A
 * caller authenticates, resolves or creates a project by name, then calls AnalyzeRiskAsync. That
 * method starts a scan with the resolved sources and SAST output, polls its status until it
 * finishes, and looks up the risk report id. The other public methods validate their arguments and
 * pass through to one service client each. Apart from those clients and the configuration, the
 * class keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.ProjectManagement;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.ScanService;

namespace ScaAppClient
{
    public sealed class ScaAppClient : IScaAppClient
    {
        private readonly IAccessControlClient _accessControlClient;
        private readonly IPolicyManagementServiceClient _policyManagementServiceClient;
        private readonly IProjectManagementServiceClient _projectManagementServiceClient;
        private readonly IRiskManagementServiceClient _riskManagementServiceClient;
        private readonly IScaAppClientConfiguration _scaAppConfiguration;
        private readonly IScanRunnerClient _scanRunnerClient;

        public ScaAppClient(IScaAppClientConfiguration scaAppClientConfiguration, IScanRunnerClient scanRunnerClient, IAccessControlClient accessControlClient, IProjectManagementServiceClient projectManagementServiceClient, IRiskManagementServiceClient riskManagementServiceClient, IPolicyManagementServiceClient policyManagementServiceClient)
        {
            _scaAppConfiguration = scaAppClientConfiguration;
            _scanRunnerClient = scanRunnerClient;
            _accessControlClient = accessControlClient;
            _projectManagementServiceClient = projectManagementServiceClient;
            _riskManagementServiceClient = riskManagementServiceClient;
            _policyManagementServiceClient = policyManagementServiceClient;
        }

        public async Task AuthenticateAsync(AccessControlCredentials accessControlCredentials)
        {
            Ensure.NotNull(nameof(accessControlCredentials), accessControlCredentials);
            await _accessControlClient.AuthenticateAsync(accessControlCredentials);
        }
        
        public async Task<Guid> GetOrCreateProjectAsync(string projectName)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            var projectId = await _projectManagementServiceClient.GetProjectIdAsync(projectName);
            // A null id from the lookup means no project has that name, so one is created with the
            // configured teams. ??= keeps a found id untouched. Value throws if the create call
            // also yields null.
            projectId ??= await _projectManagementServiceClient.CreateProjectAsync(projectName,
                _scaAppConfiguration.ProjectTeams);
            return projectId.Value;
        }

        public async Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid projectId, string version)
        {
            Ensure.NotNull(nameof(sourceResolverResult), sourceResolverResult);
            // The scan id comes back once the scan is started, before it has finished.
            var scanId = await _scanRunnerClient.StartScanAsync(sourceResolverResult, sastResult, projectId, version);
            // Polls until the status is Failed or Done, or until the configured polling limits
            // end.
            var scanStatus = await SampleRequestStateUntilFinishedAsync(scanId);
            // Only Done triggers the report lookup, so Failed or any other final status leaves
            // RiskReportId as Guid.Empty. The URL, warnings, summary and policy evaluation are not
            // set here.
            return new ScaAppResult
            {
                ScanId = scanId, ScanStatusCode = scanStatus,
                RiskReportId = scanStatus == ScanStatusCode.Done ? await GetRiskReportIdAsync(scanId) : Guid.Empty
            };
        }

        public async Task<ScanStatusCode> GetScanStatusAsync(Guid scanId)
        {
            Ensure.NotNull(nameof(scanId), scanId);
            return await _riskManagementServiceClient.GetScanStatusAsync(scanId);
        }

        public async Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId)
        {
            Ensure.NotNull(nameof(riskReportId), riskReportId);
            return await _riskManagementServiceClient.GetRiskReportSummaryAsync(riskReportId);
        }

        public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId)
        {
            Ensure.NotNull(nameof(riskReportId), riskReportId);
            return await _riskManagementServiceClient.GetRiskReportWarningsAsync(riskReportId);
        }

        public async Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId)
        {
            Ensure.NotNull(nameof(scanId), scanId);
            Ensure.NotNull(nameof(manifestFiles), manifestFiles);
            Ensure.NotNull(nameof(scanPath), scanPath);
            // Because of the null check above, only an empty collection returns here, and the
            // service is not called.
            if (manifestFiles.IsNullOrEmpty())
            {
                return;
            }

            await _riskManagementServiceClient.UploadManifestFilesAsync(manifestFiles, scanPath, scanId);
        }

        public async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
        {
            Ensure.NotNull(nameof(scanId), scanId);
            return await _policyManagementServiceClient.GetPolicyEvaluationAsync(scanId);
        }
        
        /// <summary>
        /// Called only from AnalyzeRiskAsync, and only after the scan reached Done.
        /// </summary>
        private async Task<Guid> GetRiskReportIdAsync(Guid scanId)
        {
            Ensure.NotNull(nameof(scanId), scanId);
            return await  _riskManagementServiceClient.GetRiskReportIdAsync(scanId);
        }

        private async Task<ScanStatusCode> SampleRequestStateUntilFinishedAsync(Guid scanId)
        {
            // Reuses the public GetScanStatusAsync as the action that is polled.
            Func<Task<ScanStatusCode>> action = () => GetScanStatusAsync(scanId);

            // The configured seconds become the timeout passed to RunPeriodicUntilAsync. For
            // example, 10 gives TimeSpan.FromSeconds(10).
            var timeout = TimeSpan.FromSeconds(_scaAppConfiguration.ScanReportWaitForFinishDelayInSeconds);
            var finishedPredicate =
                new Func<ScanStatusCode, bool>(status =>
                    status == ScanStatusCode.Failed || status == ScanStatusCode.Done);
            // Passed as maxAttemptsCount, so the configured retry count bounds how many status
            // requests are made.
            var maxRetries = _scaAppConfiguration.ScanReportMaxRetires;
            return await action.RunPeriodicUntilAsync(timeout, maxAttemptsCount: maxRetries, isFinished: finishedPredicate);
        }
    }
}
