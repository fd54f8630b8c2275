/*
 * Declares helpers that build a risk report's output path and file name, and create its output
 * folder.
 */
using ScaAppClient.ServiceClients.ReportExporter.Enums;


using System;

namespace ScaAppClient.FileSystem
{
    public interface IRiskReportFileSystemHelper
    {
        string GetPath(string reportPath, string projectName);

        string ResolveReportName(Guid scanId, ReportType reportType, ReportExtension reportExtension);

        void CreateFolder(string outputPath);
    }
}
