/*
 * Builds the file-system names used when saving exported risk reports: the output folder, the
 * report file name with its extension, and creation of that folder when it is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using ScaAppClient.ServiceClients.ReportExporter.Enums;

namespace ScaAppClient.FileSystem
{
    public class RiskReportFileSystemHelper : IRiskReportFileSystemHelper
    {
        public string GetPath(string path, string projectName)
        {
            // A fully qualified path comes back unchanged, without the project name; a relative
            // one goes under the running executable's folder and then the project folder, e.g.
            // "reports" with project "App" gives <exeDir>/reports/App.
            return Path.IsPathFullyQualified(path)
                ? path
                : Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, path, projectName);
        }

        public string ResolveReportName(Guid scanId, ReportType reportType, ReportExtension reportExtension)
        {
            return $"SCA_{reportType}Report_{scanId}.{ResolveExtension(reportExtension)}";
        }

        public void CreateFolder(string outputPath)
        {
            if (Directory.Exists(outputPath))
            {
                return;
            }

            Directory.CreateDirectory(outputPath);
        }

        private string ResolveExtension(ReportExtension extension)
        {
            // Csv exports are named .zip, matching the application/zip content type the risk
            // management client expects for Csv; any value not listed here throws.
            return extension switch
            {
                ReportExtension.Json => "json",
                ReportExtension.Xml => "xml",
                ReportExtension.Csv => "zip",
                ReportExtension.Pdf => "pdf",
                _ => throw new ArgumentOutOfRangeException(nameof(extension), extension, "Unknown report extension")
            };
        }
    }
}
