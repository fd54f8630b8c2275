/*
 * Contract for saving a scan's risk reports for a project under a report path, given the report
 * types, content kinds and file formats wanted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Peldera.ScaAppClient
{
  public interface IRiskReportExporter
  {
    Task DownloadRiskReports(
      Guid scanId,
      string projectName,
      string reportPath,
      ICollection<ReportType> reportTypes,
      ICollection<ReportContent> reportContents,
      ICollection<ReportExtension> reportExtensions);
  }
}
