using ScaAppClient.ServiceClients.ReportExporter.Enums;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.ReportExporter
{
    /// <summary>
    /// Downloads risk reports
    /// </summary>
    public interface IRiskReportExporter
    {
        /// <summary>
        /// Downloads Risk reports
        /// </summary>
        /// <param name="scanId">Scan completed on</param>
        /// <param name="projectName">The project name</param>
        /// <param name="reportPath">Scan folder the manifest files are written to,
        /// or the directory to save the results if no manifest files were used</param>
        /// <param name="reportTypes">The types of reports to be downloaded</param>
        /// <param name="reportContents">The content of the report</param>
        /// <param name="reportExtensions">The report extension format</param>
        /// <returns></returns>
        Task DownloadRiskReports(Guid scanId, string projectName, string reportPath, ICollection<ReportType> reportTypes,
            ICollection<ReportContent> reportContents, ICollection<ReportExtension> reportExtensions);
    }
}
