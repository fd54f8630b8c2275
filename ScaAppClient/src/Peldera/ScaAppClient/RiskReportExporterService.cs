/*
 * Downloads risk reports for a scan and writes one file per requested format into a per-project
 * output folder. DownloadRiskReports resolves and creates the folder, then walks the requested
 * report types. Only the Risk type leads to ExportRiskReport, which asks the risk-management
 * client for each format and saves the returned stream. A failure in one format is logged and the
 * loop continues, so the remaining formats are still exported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.ScaAppClient
{
	public class RiskReportExporterService : IRiskReportExporter
	{
		private readonly IRiskManagementServiceClient _riskManagementServiceClient;
		private static readonly Logging.Abstractions.Interfaces.IExtendedLogger Logger =
			Logging.Logger.LogManager.GetCurrentClassLogger();
		private readonly IRiskReportFileSystemHelper _riskReportFileSystemHelper;

		public RiskReportExporterService(IRiskManagementServiceClient riskManagementServiceClient,
			IRiskReportFileSystemHelper riskReportFileSystemHelper)
		{
			_riskManagementServiceClient = riskManagementServiceClient;
			_riskReportFileSystemHelper = riskReportFileSystemHelper;
		}

		public async Task DownloadRiskReports(
			Guid scanId,
			string projectName,
			string reportPath,
			ICollection<ReportType> reportTypes,
			ICollection<ReportContent> reportContents,
			ICollection<ReportExtension> reportExtensions)
		{
			var outputPath = _riskReportFileSystemHelper.GetPath(reportPath,projectName);
			// The folder is created before any report type is examined, so it exists even when
			// only ReportType.None is requested.
			_riskReportFileSystemHelper.CreateFolder(outputPath);

			foreach (ReportType reportType in reportTypes)
			{
				switch (reportType)
				{
					case ReportType.None:
						Logger.Warning("Report type was not configured, reports won't be exported.");
						break;
					case ReportType.Risk:
						await ExportRiskReport(scanId, outputPath, reportContents, reportExtensions);
						break;
					// Any type other than None or Risk throws here, and the remaining types are
					// not processed.
					default: throw new ArgumentOutOfRangeException("reportType", "Unknown report type");
				}
			}
		}

		private async Task ExportRiskReport(
			Guid scanId,
			string outputPath,
			ICollection<ReportContent> reportContents,
			ICollection<ReportExtension> reportExtensions
		)
		{
			Logger.Info("Started to export risk reports");
			
			foreach (ReportExtension reportExtension in reportExtensions)
			{
				
				try
				{
					Logger.Info($"Exporting {reportExtension} report");
					
					MemoryStream fileStream =
						await _riskManagementServiceClient.ExportReportAsync(scanId, reportContents, reportExtension);
					var reportName = _riskReportFileSystemHelper.ResolveReportName(scanId, ReportType.Risk, reportExtension);
					var fullReportPath = Path.Combine(outputPath, reportName);

					// FileMode.Create overwrites an existing file, so exporting the same scan and
					// format again replaces the earlier file.
					await using var fileOutputStream = new FileStream(fullReportPath, FileMode.Create);

					// MemoryStream.WriteTo copies the whole buffer, whatever the stream's Position
					// is.
					fileStream.WriteTo(fileOutputStream);
					
					Logger.Info("Risk report exported to: " + fullReportPath);
				}
				catch (ReportExporterException rx)
				{
					Logger.Error(rx.Message, rx);
				}
				catch (Exception ex)
				{
					Logger.Error($"Could not export {reportExtension} report due to: {ex.Message}");
				}
			}
			
			Logger.Info("Finished to export risk reports");
			
		}

	}
}
