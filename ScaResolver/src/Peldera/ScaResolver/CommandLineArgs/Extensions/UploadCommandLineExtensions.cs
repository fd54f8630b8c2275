/*
 * Turns parsed upload-verb flags plus a settings-backed configuration into one
 * ScaResolverConfiguration in Upload mode. Most values are chained through Or with their
 * configuration counterpart. Required ones end in ThrowIfNull, so a missing account, URL, project
 * name, result path or logs directory stops with an ArgumentException before any upload work
 * begins. The resolver result path is checked on disk by ValidateFilePath before its null check.
 */
using System;
using System.IO;
using System.Linq;
using Peldera.Infra;
using Peldera.ScaAppClient;

namespace Peldera.ScaResolver.CommandLineArgs.Extensions
{
    /// <summary>
    /// Extensions class for the <see cref="UploadCommandLineFlags"/> flags
    /// </summary>
    public static class UploadCommandLineExtensions
    {
        /// <summary>
        /// Password is copied from the flags with no configuration fallback, and retry count, wait
        /// delay, logs directory and app URL come only from the configuration.
        /// </summary>
        public static ScaResolverConfiguration HandleParsedFlags(this UploadCommandLineFlags flags, IScaResolverConfiguration configuration)
        {
            var result = new ScaResolverConfiguration
            {
                Mode = ExecutionMode.Upload,
                Account = flags.Account.Or(configuration.Account).ThrowIfNull("Account"),
                Password = flags.Password,
                Username = flags.Username.Or(configuration.Username).ThrowIfNull("Username"),
                SeverityThreshold = flags.SeverityThreshold.Or(configuration.SeverityThreshold),
                Quiet = flags.IsQuiet,
                LogLevel = flags.LogLevel.Or(configuration.LogLevel, Serilog.Events.LogEventLevel.Verbose),
                AuthenticationServerUrl = flags.AuthenticationServerUrl.Or(configuration.AuthenticationServerUrl).ThrowIfNull("AuthenticationServerUrl"),
                ServerUrl = flags.ServerUrl.Or(configuration.ServerUrl).ThrowIfNull("ServerUrl"),
                ProjectName = flags.ProjectName.Or(configuration.ProjectName).ThrowIfNull("ProjectName"),
                ResolverResultPath = flags.ResolverResultPath.Or(configuration.ResolverResultPath).ValidateFilePath().ThrowIfNull("ResolverResultPath"),
                ScanReportMaxRetires = configuration.ScanReportMaxRetires,
                ProjectTeams = flags.ProjectTeams.Trim().EmptyIfNull().ToList(),
                ScanReportWaitForFinishDelayInSeconds = configuration.ScanReportWaitForFinishDelayInSeconds,
                LogsDirectory = configuration.LogsDirectory.ThrowIfNull("LogsDirectory"),
                ScaAppUrl = configuration.ScaAppUrl
            };
            var manifestsPath = flags.ManifestsPath.Or(configuration.ManifestsPath);
            // A blank manifests path stays empty rather than being resolved, since
            // Path.GetFullPath throws on an empty string.
            result.ManifestsPath = string.IsNullOrEmpty(manifestsPath) ? string.Empty : Path.GetFullPath(manifestsPath);
            result.SastUserName = flags.SastUserName.Or(configuration.SastUserName);
            result.SastPassword = flags.SastPassword.Or(configuration.SastPassword);
            result.SastProjectId = flags.SastProjectId.Or(configuration.SastProjectId);
            result.SastProjectName = flags.SastProjectName.Or(configuration.SastProjectName);
            result.SastServer = flags.SastServer.Or(configuration.SastServer);
            result.OldResultsThresholdMinutes = configuration.OldResultsThresholdMinutes;
            result.ReportPath = flags.ReportPath;

            var reportTypes = flags.ReportType.EmptyIfNull().ToList();
            // None is only dropped when other types are listed: [None, Risk] becomes [Risk], while
            // a lone [None] is kept as is.
            if (reportTypes.Count > 1)
            {
                if (reportTypes.Any(x => x == ReportType.None))
                {
                    reportTypes.RemoveAll(x => x == ReportType.None);
                }
            }

            result.ReportType = reportTypes;
            result.ReportContent = flags.ReportContent.EmptyIfNull().ToList();
            result.ReportExtension = flags.ReportExtension.EmptyIfNull().ToList();

            return result;
        }

        /// <summary>
        /// Returns null for blank input so the caller's ThrowIfNull reports ResolverResultPath as
        /// not configured; otherwise it returns the absolute path of an existing file.
        /// </summary>
        private static string ValidateFilePath(this string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            path = Path.GetFullPath(path);
            // A path ending in a separator has an empty file name, and a directory fails
            // File.Exists, so both throw here, e.g. "out/" or an existing folder.
            if (string.IsNullOrWhiteSpace(Path.GetFileName(path)) || !File.Exists(path))
            {
                throw new ArgumentException(@"""ResolverResultPath"" the specified path must contain an json file");
            }

            return path;
        }
    }
}
