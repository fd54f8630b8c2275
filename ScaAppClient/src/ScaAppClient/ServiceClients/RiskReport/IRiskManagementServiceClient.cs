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
    /// Risk report client; a scan's reports are reached through the risk report id that
    /// GetRiskReportIdAsync maps from the scan id.
    /// </summary>
    public interface IRiskManagementServiceClient
    {
        /// <summary>
        /// Gets risk report summary
        /// </summary>
        /// <param name="riskReportId"></param>
        /// <returns></returns>
        Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);

        /// <summary>
        /// Gets risk report warnings
        /// </summary>
        /// <param name="riskReportId"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);

        /// <summary>
        /// Gets a scan status
        /// </summary>
        /// <param name="scanId">scan id</param>
        /// <returns>The status of the scan</returns>
        Task<ScanStatusCode> GetScanStatusAsync(Guid scanId);

        /// <summary>
        /// Gets RiskReportId mapped for given scanId
        /// </summary>
        /// <param name="scanId">Guid</param>
        /// <returns>RiskReportId Guid</returns>
        Task<Guid> GetRiskReportIdAsync(Guid scanId);

        /// <summary>
        /// Exports a report. The caller owns the returned stream and must dispose it.
        /// </summary>
        /// <param name="scanId">scan id</param>
        /// <param name="reportContents">The report content</param>
        /// <param name="reportExtension">The report extension</param>
        /// <returns>Report stream.</returns>
        Task<MemoryStream> ExportReportAsync(Guid scanId, ICollection<ReportContent> reportContents, ReportExtension reportExtension);

        /// <summary>
        /// Upload manifest files.
        /// </summary>
        Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);
    }
}
