/*
 * Contract for the risk-management side of a scan: creating a scan for a project, uploading its
 * manifest files, reading its status, resolving its risk report id, and reading that report's
 * summary and warnings or exporting it in a chosen format and set of content kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.ScaAppClient
{
  public interface IRiskManagementServiceClient
  {
    Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);
    Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);
    Task<Guid> CreateScanAsync(Guid projectId, ScanOrigin scanOrigin);
    Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);
    Task<Guid> GetRiskReportIdAsync(Guid scanId);
    Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);

    Task<MemoryStream> ExportReportAsync(Guid scanId, ICollection<ReportContent> reportContent,
      ReportExtension reportExtension);

  }
}
