/*
 * Defines the "online" verb, the default when no verb is given, with options for the cloud
 * endpoint, sign-in, SAST credentials and project, evidence and manifest switches, and report
 * export. Collection options are split on commas.
 */
using System.Collections.Generic;
using CommandLine;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using Peldera.SourceResolver;
using Serilog.Events;

namespace ScaResolver.CommandLineArgs
{
    [Verb("online", isDefault: true, HelpText = "Resolves the dependencies locally and upload the results to the cloud.")]
    public class OnlineCommandLineFlags : SourceResolverCommandLineFlags
    {
        [Option("server-url", HelpText = "URL of the ScaApp API endpoint")]
        public string ServerUrl { get; set; }

        [Option("authentication-server-url", HelpText = "URL of the authentication server endpoint")]
        public string AuthenticationServerUrl { get; set; }

        /// <summary>
        /// Parsed by the command-line library into the SeverityThreshold enum.
        /// </summary>
        [Option("severity-threshold", HelpText = "The vulnerability severity level from which to return an error exit code")]
        public SeverityThreshold SeverityThreshold { get; set; }

        [Option('a', "account", HelpText = "Authentication server account")]
        public string Account { get; set; }

        [Option('u', "username", HelpText = "Authentication server username")]
        public string Username { get; set; }

        /// <summary>
        /// Not required by the parser, since a scan with --disable-cloud-analysis signs in to
        /// nothing; HandleParsedFlags requires it otherwise.
        /// </summary>
        [Option('p', "password", HelpText = "Authentication server password")]
        public string Password { get; set; }

        /// <summary>
        /// Split on commas, so "-t a,b" gives two teams, "a" and "b".
        /// </summary>
        [Option('t', "project-teams", HelpText = "Comma separated teams to be assigned to the project", Separator = ',')]
        public ICollection<string> ProjectTeams { get; set; }

        [Option("save-evidence-path", HelpText = "Path to the file to save evidence results")]
        public string SaveEvidencePath { get; set; }

        /// <summary>
        /// Switch options default to false when absent.
        /// </summary>
        [Option('l', "disable-cloud-analysis", HelpText = "Disables the evidence analysis in cloud")]
        public bool DisableEvidenceCloudAnalysis { get; set; }

        /// <summary>
        /// Set to true, it skips the manifest upload step while still running risk analysis.
        /// </summary>
        [Option("no-upload-manifest", HelpText = "If set, manifest files won't be uploaded")]
        public bool NoUploadManifest { get; set; }

        /// <summary>
        /// The SAST options are all optional to the parser; each is a plain string that may stay
        /// null.
        /// </summary>
        [Option("cxuser", HelpText = "SAST Authentication server username", Required = false)]
        public string SastUserName { get; set; }

        [Option("cxpassword", HelpText = "SAST Authentication server password", Required = false)]
        public string SastPassword { get; set; }

        [Option("cxprojectid", HelpText = "Id of the SAST project to use", Required = false)]
        public string SastProjectId { get; set; }

        [Option("cxprojectname", HelpText = "Name of the SAST project to use", Required = false)]
        public string SastProjectName { get; set; }

        [Option("cxserver", HelpText = "URL of the SAST server endpoint", Required = false)]
        public string SastServer { get; set; }

        /// <summary>
        /// Defaults to "reports" when the option is omitted.
        /// </summary>
        [Option("report-path", HelpText = "Path to the exported reports", Required = false, Default = "reports")]
        public string ReportPath { get; set; }

        /// <summary>
        /// Defaults to a single Risk entry; several values can be given comma-separated.
        /// </summary>
        [Option("report-type", HelpText = "Report type to be exported. Available: Risk", Required = false, Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportType.Risk }, Separator = ',')]
        public ICollection<ReportType> ReportType { get; set; }

        /// <summary>
        /// Defaults to All; for example "--report-content Packages,Licenses" gives two entries.
        /// </summary>
        [Option("report-content", HelpText = "Report content to be exported. Available: All, Packages, Vulnerabilities, Licenses", Required = false, Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportContent.All }, Separator = ',')]
        public ICollection<ReportContent> ReportContent { get; set; }

        /// <summary>
        /// Defaults to Json; for example "--report-extension Json,Pdf" asks for two formats.
        /// </summary>
        [Option("report-extension", HelpText = "Report extensions to be exported. Available: Json, Xml, Csv, Pdf", Required = false, Default = new[] { ScaAppClient.ServiceClients.ReportExporter.Enums.ReportExtension.Json }, Separator = ',')]
        public ICollection<ReportExtension> ReportExtension { get; set; }
    }
}
