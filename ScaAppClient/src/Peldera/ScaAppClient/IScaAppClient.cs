/*
 * Gathers the SCA workflow into one contract: authenticating, getting or creating a project by
 * name, creating a scan, uploading manifest files, and starting risk analysis from a source
 * resolver result plus a SAST result string. It also covers reading scan status, the risk report
 * summary and warnings, and the policy evaluation of a scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace Peldera.ScaAppClient
{
  public interface IScaAppClient
  {
    Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);
    Task<Guid> GetOrCreateProjectAsync(string projectName);
    Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid scanId);
    Task<Guid> CreateScanAsync(Guid projectId, ScanOrigin scanOrigin);
    Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);
    Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);
    Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);
    Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);
    Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);
  }
}
