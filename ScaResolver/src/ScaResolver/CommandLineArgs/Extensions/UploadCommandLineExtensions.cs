/*
 * Builds the configuration for an upload run. The shared flags are handled first with
 * ExecutionMode.Upload, and then the server, account and result-file settings are each combined
 * with the configured value. ThrowIfNull makes the account, username, both server URLs and the
 * resolver result path mandatory. Polling and age settings come only from the configuration, while
 * the password, the report path and the report options come only from the flags. ValidateFilePath
 * turns the result path into a full path and checks that the file exists.
 */
using System;
using System.IO;
using System.Linq;
using Peldera.Infra;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaResolver.Configuration;

namespace ScaResolver.CommandLineArgs.Extensions
{
	public static class UploadCommandLineExtensions
	{
		public static ScaResolverConfiguration HandleParsedFlags(this UploadCommandLineFlags flags, IScaResolverConfiguration configuration)
		{
			var scaResolverConfiguration = flags.HandleCommonParsedFlags(configuration, ExecutionMode.Upload);

			scaResolverConfiguration.Account = flags.Account.Or(configuration.Account).ThrowIfNull(nameof(scaResolverConfiguration.Account));
			// The password comes only from the flag, with no configured fallback and no null
			// check.
			scaResolverConfiguration.Password = flags.Password;
			scaResolverConfiguration.Username = flags.Username.Or(configuration.Username).ThrowIfNull(nameof(scaResolverConfiguration.Username));
			scaResolverConfiguration.SeverityThreshold = flags.SeverityThreshold.Or(configuration.SeverityThreshold, SeverityThreshold.Low);
			scaResolverConfiguration.AuthenticationServerUrl = flags.AuthenticationServerUrl.Or(configuration.AuthenticationServerUrl).ThrowIfNull(nameof(scaResolverConfiguration.AuthenticationServerUrl));
			scaResolverConfiguration.ServerUrl = flags.ServerUrl.Or(configuration.ServerUrl).ThrowIfNull(nameof(scaResolverConfiguration.ServerUrl));
			// ValidateFilePath runs before ThrowIfNull, so a blank path becomes null and is
			// rejected as missing, while a non-blank path to a file that does not exist throws an
			// ArgumentException from ValidateFilePath.
			scaResolverConfiguration.ResolverResultPath = flags.ResolverResultPath.Or(configuration.ResolverResultPath).ValidateFilePath().ThrowIfNull(nameof(scaResolverConfiguration.ResolverResultPath));
			// This and the delay, app URL and age threshold below are read from the configuration
			// only. Their defaults are int.MaxValue retries, a 5-second delay and 20160 minutes.
			scaResolverConfiguration.ScanReportMaxRetires = configuration.ScanReportMaxRetires;
			scaResolverConfiguration.ProjectTeams = flags.ProjectTeams.Trim().EmptyIfNull().ToList();
			scaResolverConfiguration.ScanReportWaitForFinishDelayInSeconds = configuration.ScanReportWaitForFinishDelayInSeconds;
			scaResolverConfiguration.ScaAppUrl = configuration.ScaAppUrl;
			var path = flags.ManifestsPath.Or(configuration.ManifestsPath);
			// An empty path is kept as string.Empty instead of being passed to Path.GetFullPath,
			// which throws on empty input.
			scaResolverConfiguration.ManifestsPath = string.IsNullOrEmpty(path) ? string.Empty : Path.GetFullPath(path);

			// SAST params
			scaResolverConfiguration.SastUserName = flags.SastUserName.Or(configuration.SastUserName);
			scaResolverConfiguration.SastPassword = flags.SastPassword.Or(configuration.SastPassword);
			scaResolverConfiguration.SastProjectId = flags.SastProjectId.Or(configuration.SastProjectId);
			scaResolverConfiguration.SastProjectName = flags.SastProjectName.Or(configuration.SastProjectName);
			scaResolverConfiguration.SastServer = flags.SastServer.Or(configuration.SastServer);
			scaResolverConfiguration.OldResultsThresholdMinutes = configuration.OldResultsThresholdMinutes;

			scaResolverConfiguration.ReportPath = flags.ReportPath;

			// An absent report type list becomes empty; a single None entry is kept as is.
			var reportTypes = flags.ReportType.EmptyIfNull().ToList();
			//When None is requested together with other types, None is dropped and the other types are generated
			if (reportTypes.Count > 1)
			{
				if (reportTypes.Any(x => x == ReportType.None))
				{
					// For example, [None, X] becomes [X], and [None, None] becomes an empty list,
					// because every None entry is removed.
					reportTypes.RemoveAll(x => x == ReportType.None);
				}
			}
			scaResolverConfiguration.ReportType = reportTypes;
			scaResolverConfiguration.ReportContent = flags.ReportContent.EmptyIfNull().ToList();
			scaResolverConfiguration.ReportExtension = flags.ReportExtension.EmptyIfNull().ToList();

			return scaResolverConfiguration;
		}

		/// <summary>
		/// Returns null for a null or whitespace path, otherwise the full path. It throws if the
		/// resolved path has no file-name part, such as one ending in a separator, or if no file
		/// exists there.
		/// </summary>
		private static string ValidateFilePath(this string path)
		{
			if (path.IsNullOrWhitespace())
			{
				return null;
			}

			path = Path.GetFullPath(path);

			if (Path.GetFileName(path).IsNullOrWhitespace() ||
				!File.Exists(path))
			{
				throw new ArgumentException("\"ResolverResultPath\" the specified path must contain an json file");
			}

			return path;
		}
	}
}
