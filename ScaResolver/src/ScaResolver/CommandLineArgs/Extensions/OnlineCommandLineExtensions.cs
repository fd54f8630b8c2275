/*
 * Builds the configuration for online mode on top of the base settings shared with the source
 * resolver, then adds the account, server, SAST, evidence and report settings. Most values come
 * from the flag when it is set and from the settings file otherwise. ThrowIfNull turns a required
 * value that is missing from both into an ArgumentException. The base object must be built first,
 * because every later line assigns onto it.
 */
using System;
using System.IO;
using System.Linq;
using Peldera.Infra;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaResolver.Configuration;

namespace ScaResolver.CommandLineArgs.Extensions
{
    /// <summary>
    /// Extensions class for the <see cref="OnlineCommandLineFlags"/> flags
    /// </summary>
    public static class OnlineCommandLineExtensions
    {
        /// <summary>
        /// This builds the online configuration. Flags win over the settings file, and required
        /// values throw ArgumentException if both are missing.
        /// </summary>
        public static ScaResolverConfiguration HandleParsedFlags(this OnlineCommandLineFlags flags, IScaResolverConfiguration configuration)
        {
            var result = flags.HandleSourceResolverParsedFlags(configuration, ExecutionMode.Online);
            result.Account = flags.Account.Or(configuration.Account).ThrowIfNull("Account");
            // Password never comes from the settings file: a missing flag stays null when cloud
            // analysis is disabled by either source, and throws otherwise.
            result.Password = flags.DisableEvidenceCloudAnalysis.Or(configuration.DisableEvidenceCloudAnalysis)
                ? flags.Password
                : flags.Password.ThrowIfNull("Password");
            result.Username = flags.Username.Or(configuration.Username).ThrowIfNull("Username");
            // The enum default counts as "not given", so that value on the command line falls back
            // to the settings file.
            result.SeverityThreshold = flags.SeverityThreshold.Or(configuration.SeverityThreshold);
            result.AuthenticationServerUrl = flags.AuthenticationServerUrl.Or(configuration.AuthenticationServerUrl).ThrowIfNull("AuthenticationServerUrl");
            result.ServerUrl = flags.ServerUrl.Or(configuration.ServerUrl).ThrowIfNull("ServerUrl");
            // The retry count, wait delay, app URL and results threshold have no flag, so only the
            // settings file sets them.
            result.ScanReportMaxRetires = configuration.ScanReportMaxRetires;
            // Trim passes a missing option through as null, which is why EmptyIfNull comes after
            // it.
            result.ProjectTeams = flags.ProjectTeams.Trim().EmptyIfNull().ToList();
            result.ScanReportWaitForFinishDelayInSeconds = configuration.ScanReportWaitForFinishDelayInSeconds;
            result.ScaAppUrl = configuration.ScaAppUrl;
            result.SaveEvidencePath = AdjustEvidencePath(flags.SaveEvidencePath.Or(configuration.SaveEvidencePath));
            result.DisableEvidenceCloudAnalysis = flags.DisableEvidenceCloudAnalysis.Or(configuration.DisableEvidenceCloudAnalysis);
            // This is copied from the flag alone, so the settings file cannot turn it on.
            result.NoUploadManifest = flags.NoUploadManifest;
            result.SastUserName = flags.SastUserName.Or(configuration.SastUserName);
            result.SastPassword = flags.SastPassword.Or(configuration.SastPassword);
            result.SastProjectId = flags.SastProjectId.Or(configuration.SastProjectId);
            result.SastProjectName = flags.SastProjectName.Or(configuration.SastProjectName);
            result.SastServer = flags.SastServer.Or(configuration.SastServer);
            result.OldResultsThresholdMinutes = configuration.OldResultsThresholdMinutes;
            result.ReportPath = flags.ReportPath;

            // If ReportType is empty or null, no reports are selected. None stays only when it is
            // the sole entry.
            var reportTypes = flags.ReportType.EmptyIfNull().ToList();
            if (reportTypes.Count > 1)
            {
                if (reportTypes.Any(x => x == ReportType.None))
                {
                    // RemoveAll drops every None, so "None,None" leaves an empty list rather than
                    // a single None.
                    reportTypes.RemoveAll(x => x == ReportType.None);
                }
            }

            result.ReportType = reportTypes;
            result.ReportContent = flags.ReportContent.EmptyIfNull().ToList();
            result.ReportExtension = flags.ReportExtension.EmptyIfNull().ToList();
            
            return result;
        }


        /// <summary>
        /// This adds a timestamped evidence-*.json name when the path ends in a separator, or when
        /// it names an existing folder.
        /// </summary>
        private static string AdjustEvidencePath(string path)
        {
            if (path.IsNullOrWhitespace())
            {
                return path;
            }

            // A path ending in a separator, such as "out/", has an empty file name, so it becomes
            // "out/evidence-<timestamp>.json".
            if (Path.GetFileName(path).IsNullOrWhitespace() ||
                Directory.Exists(path))
            {
                var outputFileName = $"evidence-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
                return Path.Combine(path, outputFileName);
            }

            // Any other path is used as a file name as is, and no folder is created for it here.
            return path;
        }
    }
}
