// Stand-in for the risk-analysis cloud service that the program's cloud client (ScaAppClient) talks to,
// written for this project. This file: the export of a risk report as JSON, XML, CSV files in a zip, or a
// plain PDF written by hand (Helvetica text lines, 60 to a page).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace CloudService
{
    /// <summary>
    /// Turns a RiskReport into the bytes of one export format. Render keeps the packages,
    /// vulnerabilities and licenses sections only when their data type or All was asked for, and
    /// builds a View that holds null for each section left out. Each format writer then skips the
    /// null sections but writes the summary every time. Vulnerabilities are made one per severity
    /// entry of each package and numbered from 1 within that package. The PDF path turns the view
    /// into text lines and writes them by hand into PDF objects, followed by a cross-reference
    /// table of their byte offsets.
    /// </summary>
    public static class ReportRenderer
    {
        /// <summary>Format → the exact content type the client checks.</summary>
        public static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Json"] = "application/json",
            ["Xml"] = "text/xml",
            ["Csv"] = "application/zip",
            ["Pdf"] = "application/pdf"
        };

        public static byte[] Render(RiskReport report, string format, ISet<string> dataTypes)
        {
            bool Wants(string type) => dataTypes.Contains("All") || dataTypes.Contains(type);
            var view = new View(report, Wants("Packages"), Wants("Vulnerabilities"), Wants("Licenses"));
            return format.ToLowerInvariant() switch
            {
                "json" => Json(view),
                "xml" => Xml(view),
                "csv" => CsvZip(view),
                "pdf" => Pdf(view),
                _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown format")
            };
        }

        private sealed record Vulnerability(string Id, string PackageName, string PackageVersion, string Severity);

        private sealed class View
        {
            public View(RiskReport report, bool packages, bool vulnerabilities, bool licenses)
            {
                Report = report;
                Packages = packages ? report.Packages : null;
                Vulnerabilities = vulnerabilities
                    ? report.Packages.SelectMany(p => p.Severities.Select((s, i) => new Vulnerability($"{p.Name}@{p.Version}#{i + 1}", p.Name, p.Version, s))).ToList()
                    : null;
                Licenses = licenses ? report.Packages : null;
            }

            public RiskReport Report { get; }
            public List<PackageRecord> Packages { get; }
            public List<Vulnerability> Vulnerabilities { get; }
            public List<PackageRecord> Licenses { get; }
        }

        private static byte[] Json(View view)
        {
            var document = new Dictionary<string, object>
            {
                ["scanId"] = view.Report.ScanId,
                ["projectName"] = view.Report.ProjectName,
                ["summary"] = view.Report.Summary()
            };
            if (view.Packages != null)
            {
                document["packages"] = view.Packages.Select(p => new
                {
                    name = p.Name, version = p.Version, isDirect = p.IsDirect, isDevelopment = p.IsDevelopment,
                    resolvingModuleTypes = p.ResolvingModuleTypes, packageManagerFiles = p.PackageManagerFiles,
                    severity = p.HighestSeverity, vulnerabilityCount = p.Severities.Count
                });
            }

            if (view.Vulnerabilities != null)
            {
                document["vulnerabilities"] = view.Vulnerabilities.Select(v => new { id = v.Id, packageName = v.PackageName, packageVersion = v.PackageVersion, severity = v.Severity });
            }

            if (view.Licenses != null)
            {
                document["licenses"] = view.Licenses.Select(p => new { packageName = p.Name, packageVersion = p.Version, license = p.License });
            }

            return JsonSerializer.SerializeToUtf8Bytes(document, Wire.Indented);
        }

        private static byte[] Xml(View view)
        {
            var report = view.Report;
            var root = new XElement("RiskReport",
                new XAttribute("riskReportId", report.Id),
                new XAttribute("scanId", report.ScanId),
                new XAttribute("projectName", report.ProjectName ?? string.Empty),
                new XAttribute("createdOn", report.CreatedOn.ToString("o", CultureInfo.InvariantCulture)),
                new XElement("Summary",
                    new XElement("TotalPackages", report.Packages.Count),
                    new XElement("DirectPackages", report.Packages.Count(_ => _.IsDirect)),
                    new XElement("HighVulnerabilityCount", report.Count("High")),
                    new XElement("MediumVulnerabilityCount", report.Count("Medium")),
                    new XElement("LowVulnerabilityCount", report.Count("Low"))));
            if (view.Packages != null)
            {
                root.Add(new XElement("Packages", view.Packages.Select(p => new XElement("Package",
                    new XAttribute("name", p.Name), new XAttribute("version", p.Version),
                    new XAttribute("isDirect", p.IsDirect), new XAttribute("isDevelopment", p.IsDevelopment),
                    new XAttribute("severity", p.HighestSeverity ?? "None"), new XAttribute("vulnerabilityCount", p.Severities.Count),
                    p.PackageManagerFiles.Select(f => new XElement("PackageManagerFile", f))))));
            }

            if (view.Vulnerabilities != null)
            {
                root.Add(new XElement("Vulnerabilities", view.Vulnerabilities.Select(v => new XElement("Vulnerability",
                    new XAttribute("id", v.Id), new XAttribute("packageName", v.PackageName),
                    new XAttribute("packageVersion", v.PackageVersion), new XAttribute("severity", v.Severity)))));
            }

            if (view.Licenses != null)
            {
                root.Add(new XElement("Licenses", view.Licenses.Select(p => new XElement("License",
                    new XAttribute("packageName", p.Name), new XAttribute("packageVersion", p.Version), new XAttribute("name", p.License)))));
            }

            using var stream = new MemoryStream();
            new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(stream);
            return stream.ToArray();
        }

        private static byte[] CsvZip(View view)
        {
            var report = view.Report;
            var files = new List<(string name, IEnumerable<string[]> rows)>
            {
                ("summary.csv", new[]
                {
                    new[] { "riskReportId", "scanId", "projectName", "createdOn", "totalPackages", "directPackages", "highVulnerabilityCount", "mediumVulnerabilityCount", "lowVulnerabilityCount" },
                    new[]
                    {
                        report.Id.ToString(), report.ScanId.ToString(), report.ProjectName, report.CreatedOn.ToString("o", CultureInfo.InvariantCulture),
                        report.Packages.Count.ToString(CultureInfo.InvariantCulture), report.Packages.Count(_ => _.IsDirect).ToString(CultureInfo.InvariantCulture),
                        report.Count("High").ToString(CultureInfo.InvariantCulture), report.Count("Medium").ToString(CultureInfo.InvariantCulture), report.Count("Low").ToString(CultureInfo.InvariantCulture)
                    }
                })
            };
            if (view.Packages != null)
            {
                files.Add(("packages.csv", new[] { new[] { "name", "version", "isDirect", "isDevelopment", "severity", "vulnerabilityCount", "packageManagerFiles" } }
                    .Concat(view.Packages.Select(p => new[]
                    {
                        p.Name, p.Version, p.IsDirect ? "true" : "false", p.IsDevelopment ? "true" : "false", p.HighestSeverity ?? "None",
                        p.Severities.Count.ToString(CultureInfo.InvariantCulture), string.Join(";", p.PackageManagerFiles)
                    }))));
            }

            if (view.Vulnerabilities != null)
            {
                files.Add(("vulnerabilities.csv", new[] { new[] { "id", "packageName", "packageVersion", "severity" } }
                    .Concat(view.Vulnerabilities.Select(v => new[] { v.Id, v.PackageName, v.PackageVersion, v.Severity }))));
            }

            if (view.Licenses != null)
            {
                files.Add(("licenses.csv", new[] { new[] { "packageName", "packageVersion", "license" } }
                    .Concat(view.Licenses.Select(p => new[] { p.Name, p.Version, p.License }))));
            }

            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var (name, rows) in files)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                    foreach (var row in rows)
                    {
                        writer.Write(string.Join(",", row.Select(Csv)) + "\r\n");
                    }
                }
            }

            return stream.ToArray();
        }

        private static string Csv(string value)
        {
            value ??= string.Empty;
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        private static List<string> Lines(View view)
        {
            var report = view.Report;
            var lines = new List<string>
            {
                "Risk report",
                $"Project: {report.ProjectName}",
                $"Scan: {report.ScanId}",
                $"Risk report: {report.Id}",
                $"Created on: {report.CreatedOn.ToString("u", CultureInfo.InvariantCulture)}",
                string.Empty,
                $"Total packages: {report.Packages.Count} (direct: {report.Packages.Count(_ => _.IsDirect)})",
                $"High severity vulnerabilities: {report.Count("High")}",
                $"Medium severity vulnerabilities: {report.Count("Medium")}",
                $"Low severity vulnerabilities: {report.Count("Low")}"
            };
            if (view.Packages != null)
            {
                lines.Add(string.Empty);
                lines.Add("Packages:");
                lines.AddRange(view.Packages.Select(p => $"  {p.Name} {p.Version}{(p.IsDirect ? " (direct)" : string.Empty)} - {p.HighestSeverity ?? "no vulnerabilities"}"));
            }

            if (view.Vulnerabilities != null)
            {
                lines.Add(string.Empty);
                lines.Add("Vulnerabilities:");
                lines.AddRange(view.Vulnerabilities.Select(v => $"  {v.Id} {v.Severity}"));
            }

            if (view.Licenses != null)
            {
                lines.Add(string.Empty);
                lines.Add("Licenses:");
                lines.AddRange(view.Licenses.Select(p => $"  {p.Name} {p.Version}: {p.License}"));
            }

            return lines;
        }

        /// <summary>A PDF 1.4 file: catalog, page tree, one font, then a page and a content stream per 60 lines.</summary>
        private static byte[] Pdf(View view)
        {
            const int linesPerPage = 60;
            var lines = Lines(view);
            var pages = Enumerable.Range(0, Math.Max(1, (lines.Count + linesPerPage - 1) / linesPerPage))
                .Select(i => lines.Skip(i * linesPerPage).Take(linesPerPage).ToList()).ToList();

            // Objects: 1 catalog, 2 page tree, 3 font, then for page i: 4 + 2i page, 5 + 2i content.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {pages.Count} >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (var i = 0; i < pages.Count; i++)
            {
                var text = new StringBuilder("BT /F1 10 Tf 12 TL 50 760 Td\n");
                foreach (var line in pages[i])
                {
                    text.Append('(').Append(PdfText(line)).Append(") Tj T*\n");
                }

                text.Append("ET");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
                objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append($"{offset:D10} 00000 n \n");
            }

            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            // Every character is ASCII (PdfText replaces the rest), so string lengths are byte offsets.
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string PdfText(string line)
        {
            var text = new StringBuilder();
            foreach (var c in line)
            {
                if (c == '\\' || c == '(' || c == ')')
                {
                    text.Append('\\');
                }

                text.Append(c >= ' ' && c < 127 ? c : '?');
            }

            return text.ToString();
        }
    }
}
