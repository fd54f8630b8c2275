/*
 * Contract for building an output path from a report path and project name, naming report files by
 * scan, type and format, and creating folders.
 */
using System;

namespace Peldera.ScaAppClient
{
  public interface IRiskReportFileSystemHelper
  {
    string GetPath(string reportPath, string projectName);
    string ResolveReportName(Guid scanId, ReportType reportType, ReportExtension reportExtension);
    void CreateFolder(string outputPath);
  }
}
