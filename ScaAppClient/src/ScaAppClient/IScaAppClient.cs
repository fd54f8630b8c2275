/*
 * Public surface of the client that ScaAppClientBuilder exposes. It covers signing in, finding or
 * creating a project, starting a risk analysis, polling scan status, reading a report's summary
 * and warnings, uploading manifest files and fetching policy evaluation. Summary and warnings take
 * a risk report id, while status, upload and policy evaluation take a scan id; the risk management
 * client maps a scan id to its risk report id.
 */
using ScaAppClient.ServiceClients.AccessControl;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.ScanService;
using Peldera.SourceResolver;

namespace ScaAppClient
{
    public interface IScaAppClient
    {
        Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);
        Task<Guid> GetOrCreateProjectAsync(string projectName);
        Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid projectId, string version);
        Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);

        Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);
        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);
        Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);
        Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);
    }
}
