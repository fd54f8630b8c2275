/*
 * Builds output paths and report file names for exported reports and creates the output folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Peldera.ScaAppClient
{
	public class RiskReportFileSystemHelper : IRiskReportFileSystemHelper
	{
		public string GetPath(string path, string projectName)
		{
			if (Path.IsPathFullyQualified(path))
			{
				return path;
			}
			
			// A relative path is rooted at the executable's folder and gets the project name
			// appended: with the executable in /app, path "reports" and project "Web", the result
			// is /app/reports/Web. A fully qualified path is returned unchanged, without the
			// project name.
			return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, 
				path, projectName);
		}

		public string ResolveReportName(Guid scanId, ReportType reportType, ReportExtension reportExtension)
		{
			// Risk with Json gives SCA_RiskReport_ followed by the scan Guid in its hyphenated
			// form and ".json".
			return $"SCA_{reportType}Report_{scanId}.{ResolveExtension(reportExtension)}";
		}

		public void CreateFolder(string outputPath)
		{
			if (!Directory.Exists(outputPath))
			{
				Directory.CreateDirectory(outputPath);
			}
		}

		private string ResolveExtension(ReportExtension extension)
		{
			// Csv reports get a .zip extension, not .csv.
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
