/*
 * Defines the "upload" verb for CommandLineParser, mapping each long or short option to a property
 * that the parser fills from the arguments. Most options are optional strings left null when
 * absent. The password is required, and the list options split one argument on commas. The report
 * options carry defaults, so exports get a type, content and extension even when none is passed.
 */
using System.Collections.Generic;
using CommandLine;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using Serilog.Events;

namespace ScaResolver.CommandLineArgs
{
    /// <summary>
    /// The false argument marks this verb as not the default, so it runs only when "upload" is
    /// named.
    /// </summary>
    [Verb("upload", false, HelpText = "Send the resolved dependencies to the cloud.")]
    public sealed class UploadCommandLineFlags : CommonCommandLineFlags
    {
        [Option('r', "resolver-result-path", HelpText = "Path to the file to read ScaResolver results")]
        public string ResolverResultPath { get; set; }

        [Option("server-url", HelpText = "URL of the ScaApp API endpoint")]
        public string ServerUrl { get; set; }

        [Option("authentication-server-url", HelpText = "URL of the authentication server endpoint")]
        public string AuthenticationServerUrl { get; set; }

        /// <summary>
        /// This is a non-nullable enum, so when the option is absent the property holds Low, its
        /// zero value, not None.
        /// </summary>
        [Option("severity-threshold", HelpText = "The vulnerability severity level from which to return an error exit code")]
        public SeverityThreshold SeverityThreshold { get; set; }

        [Option('a', "account", HelpText = "Authentication server account")]
        public string Account { get; set; }

        [Option('u', "username", HelpText = "Authentication server username")]
        public  string Username { get; set; }

        /// <summary>
        /// Required makes the parser reject an upload call without -p, whatever the settings file
        /// holds.
        /// </summary>
        [Option('p', "password", HelpText = "Authentication server password", Required = true)]
        public string Password { get; set; }

        /// <summary>
        /// Split on commas, so "-t dev,qa" yields two entries; spaces around a comma are kept in
        /// each entry.
        /// </summary>
        [Option('t', "project-teams", HelpText = "Comma separated teams to be assigned to the project", Separator = ',')]
        public ICollection<string> ProjectTeams { get; set; }

        [Option("manifests-path", HelpText = "If set, the manifest files in the path will be uploaded")]
        public string ManifestsPath { get; set; }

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
        /// Without the option, reports go to a relative "reports" path.
        /// </summary>
        [Option("report-path", HelpText = "Path to the exported reports", Required = false, Default = "reports")]
        public string ReportPath { get; set; }

        /// <summary>
        /// Defaults to a single None entry; several types can be given comma-separated.
        /// </summary>
        [Option("report-type", HelpText = "Report type to be exported. Available: Risk", Required = false, Default = new []{ScaAppClient.ServiceClients.ReportExporter.Enums.ReportType.None}, Separator = ',')]
        public ICollection<ReportType> ReportType { get; set; }

        [Option("report-content", HelpText = "Report content to be exported. Available: All, Packages, Vulnerabilities, Licenses", Required = false, Default = new []{ScaAppClient.ServiceClients.ReportExporter.Enums.ReportContent.All }, Separator = ',')]
        public ICollection<ReportContent> ReportContent { get; set; }

        [Option("report-extension", HelpText = "Report extensions to be exported. Available: Json, Xml, Csv, Pdf", Required = false, Default = new []{ScaAppClient.ServiceClients.ReportExporter.Enums.ReportExtension.Json }, Separator = ',')]
        public ICollection<ReportExtension> ReportExtension { get; set; }
    }
}
