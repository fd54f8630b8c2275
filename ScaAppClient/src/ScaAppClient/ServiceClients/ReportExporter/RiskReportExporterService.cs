/*
 * Exports scan reports to disk. DownloadRiskReports resolves and creates a per-project output
 * folder, then walks the requested report types and hands each Risk entry to ExportRiskReport.
 * That method asks the risk management client for one in-memory report per requested format, using
 * the same content selection each time, and writes it under a name built by the file system
 * helper. Errors are contained per format inside ExportRiskReport, while an unsupported report
 * type stops DownloadRiskReports.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ScaAppClient.FileSystem;
using ScaAppClient.ServiceClients.RiskReport;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using System.IO;
using ScaAppClient.ServiceClients.ReportExporter.Exceptions;
using Peldera.Logging.Logger;
using Peldera.Logging.Abstractions.Interfaces;

namespace ScaAppClient.ServiceClients.ReportExporter
{
    /// <summary>
    /// Writes the exported reports into one folder per project.
    /// </summary>
    public class RiskReportExporterService : IRiskReportExporter
    {
        private readonly IRiskManagementServiceClient _riskManagementServiceClient;
        private readonly IRiskReportFileSystemHelper _riskReportFileSystemHelper;
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        public RiskReportExporterService(
            IRiskManagementServiceClient riskManagementServiceClient,
            IRiskReportFileSystemHelper riskReportFileSystemHelper)
        {
            _riskManagementServiceClient = riskManagementServiceClient;
            _riskReportFileSystemHelper = riskReportFileSystemHelper;
        }

        public async Task DownloadRiskReports(Guid scanId, string projectName, string reportPath, ICollection<ReportType> reportTypes, ICollection<ReportContent> reportContents, ICollection<ReportExtension> reportExtensions)
        {
            // A relative reportPath lands under the executable's folder with projectName appended;
            // an absolute one ignores projectName, so different projects given the same absolute
            // path write into the same folder.
            string outputPath = _riskReportFileSystemHelper.GetPath(reportPath, projectName);
            // The folder is created even when no report ends up exported.
            _riskReportFileSystemHelper.CreateFolder(outputPath);

            // Types are handled in collection order, so for [Risk, other] the risk files are
            // already written before the throw; an empty collection exports nothing.
            foreach (ReportType reportType in reportTypes)
            {
                // None is skipped with a warning; any other type apart from Risk aborts the
                // loop by throwing.
                if (reportType == ReportType.None)
                {
                    Logger.Warning("Report type was not configured, reports won't be exported.");
                    continue;
                }

                if (reportType == ReportType.Risk)
                {
                    await ExportRiskReport(scanId, outputPath, reportContents, reportExtensions);
                    continue;
                }

                throw new ArgumentOutOfRangeException(nameof(reportType), "Unknown report type");
            }
        }

        private async Task ExportRiskReport(Guid scanId, string outputPath, ICollection<ReportContent> reportContents, ICollection<ReportExtension> reportExtensions)
        {
            Logger.Info("Started to export risk reports");

            foreach (ReportExtension reportExtension in reportExtensions)
            {
                // A failure in one format is logged and the next format is still tried, so this
                // method never throws for export errors.
                try
                {
                    Logger.Info($"Exporting {reportExtension} report");
                    // WriteTo below copies the whole buffer whatever the stream position, so the
                    // position left at the end by the client does not matter.
                    MemoryStream data = await _riskManagementServiceClient.ExportReportAsync(scanId, reportContents, reportExtension);

                    // The name depends only on the scan id and format, e.g. Csv gives
                    // "SCA_RiskReport_{scanId}.zip", so a format listed twice writes the same file
                    // twice.
                    string reportName = _riskReportFileSystemHelper.ResolveReportName(scanId, ReportType.Risk, reportExtension);
                    string outputFilePath = Path.Combine(outputPath, reportName);

                    // FileMode.Create overwrites an existing report of the same name.
                    await using var fileStream = new FileStream(outputFilePath, FileMode.Create);
                    data.WriteTo(fileStream);

                    Logger.Info("Risk report exported to: " + outputFilePath);
                }
                catch (ReportExporterException ex)
                {
                    Logger.Error(ex.Message, ex);
                }
                catch (Exception ex)
                {
                    // Only the message is logged here, without the exception object or its stack
                    // trace.
                    Logger.Error($"Could not export {reportExtension} report due to: {ex.Message}");
                }
            }

            Logger.Info("Finished to export risk reports");
        }
    }
}
