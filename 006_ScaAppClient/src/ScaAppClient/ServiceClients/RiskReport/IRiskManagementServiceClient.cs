using System;
using System.Collections.Generic;
using System.IO;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.ReportExporter.Enums;

namespace ScaAppClient.ServiceClients.RiskReport
{
    /// <summary>
    /// Calls to the risk management service, all rooted at the server URL plus "/risk-management".
    /// </summary>
    public interface IRiskManagementServiceClient
    {
        Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);
        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);
        Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);
        Task<Guid> GetRiskReportIdAsync(Guid scanId);
        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        Task<MemoryStream> ExportReportAsync(Guid scanId, ICollection<ReportContent> reportContents, ReportExtension reportExtension);
        Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);
    }
}
