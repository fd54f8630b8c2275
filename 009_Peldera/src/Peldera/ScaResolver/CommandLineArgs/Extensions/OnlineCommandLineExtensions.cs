using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver;
using Peldera.ScaAppClient;

namespace Peldera.ScaResolver.CommandLineArgs.Extensions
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
            var result = new ScaResolverConfiguration
            {
                Mode = ExecutionMode.Online,
                Account = flags.Account.Or(configuration.Account).ThrowIfNull("Account"),
                Password = flags.Password,
                Username = flags.Username.Or(configuration.Username).ThrowIfNull("Username"),
                SeverityThreshold = flags.SeverityThreshold.Or(configuration.SeverityThreshold),
                Quiet = flags.IsQuiet,
                LogLevel = flags.LogLevel.Or(configuration.LogLevel, Serilog.Events.LogEventLevel.Verbose),
                AuthenticationServerUrl = flags.AuthenticationServerUrl.Or(configuration.AuthenticationServerUrl).ThrowIfNull("AuthenticationServerUrl"),
                ServerUrl = flags.ServerUrl.Or(configuration.ServerUrl).ThrowIfNull("ServerUrl"),
                ExcludePatterns = flags.ExcludePatterns.Or(configuration.ExcludePatterns),
                ProjectName = flags.ProjectName.Or(configuration.ProjectName).ThrowIfNull("ProjectName"),
                ScanPath = Path.GetFullPath(flags.ScanPath),
                ScanReportMaxRetires = configuration.ScanReportMaxRetires,
                ProjectTeams = flags.ProjectTeams.Trim().EmptyIfNull().ToList(),
                ScanReportWaitForFinishDelayInSeconds = configuration.ScanReportWaitForFinishDelayInSeconds,
                LogsDirectory = configuration.LogsDirectory.ThrowIfNull("LogsDirectory"),
                ScaAppUrl = configuration.ScaAppUrl,
                SaveEvidencePath = AdjustEvidencePath(flags.SaveEvidencePath.Or(configuration.SaveEvidencePath)),
                PythonVersion = flags.PythonVersion.Or(configuration.PythonVersion).Or(null),
                DisableEvidenceCloudAnalysis = flags.DisableEvidenceCloudAnalysis.Or(configuration.DisableEvidenceCloudAnalysis),
                IgnoreDevDependencies = flags.IgnoreDevDependencies.Or(configuration.IgnoreDevDependencies),
                ExtractArchives = flags.ExtractArchives.Trim().EmptyIfNull().ToList(),
                ExtractDepth = flags.ExtractDepth,
                NoUploadManifest = flags.NoUploadManifest,
                SastUserName = flags.SastUserName.Or(configuration.SastUserName),
                SastPassword = flags.SastPassword.Or(configuration.SastPassword),
                SastProjectId = flags.SastProjectId.Or(configuration.SastProjectId),
                SastProjectName = flags.SastProjectName.Or(configuration.SastProjectName),
                SastServer = flags.SastServer.Or(configuration.SastServer),
                OldResultsThresholdMinutes = configuration.OldResultsThresholdMinutes,
                AdditionalScanArguments = new Dictionary<DependencyType, string>(),
                GradleDevDependenciesScopes = flags.GradleDevDependenciesScopes.Trim().EmptyIfNull().ToList(),
                GradleIncludeScopes = flags.GradleIncludeScopes.Trim().EmptyIfNull().ToList(),
                GradleExcludedScopes = flags.GradleExcludedScopes.Trim().EmptyIfNull().ToList(),
                GradleModulesToIgnore = flags.GradleModulesToIgnore.Trim().EmptyIfNull().ToList(),
                ReportPath = flags.ReportPath
            };

            result.AdditionalPackageManagerParameters(flags.BowerAdditionalParameters, DependencyType.Bower);
            result.AdditionalPackageManagerParameters(flags.ComposerAdditionalParameters, DependencyType.Composer);
            result.AdditionalPackageManagerParameters(flags.GradleAdditionalParameters, DependencyType.Gradle);
            result.AdditionalPackageManagerParameters(flags.LernaAdditionalParameters, DependencyType.Lerna);
            result.AdditionalPackageManagerParameters(flags.MavenAdditionalParameters, DependencyType.Maven);
            result.AdditionalPackageManagerParameters(flags.NpmAdditionalParameters, DependencyType.Npm);
            result.AdditionalPackageManagerParameters(flags.NugetAdditionalParameters, DependencyType.Nuget);
            result.AdditionalPackageManagerParameters(flags.PipAdditionalParameters, DependencyType.Pip);
            result.AdditionalPackageManagerParameters(flags.SbtAdditionalParameters, DependencyType.Sbt);
            result.AdditionalPackageManagerParameters(flags.YarnAdditionalParameters, DependencyType.Yarn);

            // If ReportType is empty or null, no reports are selected. None stays only when it is
            // the sole entry.
            var reportTypes = flags.ReportType.EmptyIfNull().ToList();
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
        /// This adds a timestamped evidence-*.json name when the path ends in a separator, or when
        /// its parent folder exists. In that second case the name is added even if the path already
        /// names a file, so "out/e.json" becomes "out/e.json/evidence-....json".
        /// </summary>
        private static string AdjustEvidencePath(string path)
        {
            if (path.IsNullOrWhitespace())
            {
                return path;
            }

            if (Path.GetFileName(path).IsNullOrWhitespace() ||
                Directory.Exists(Path.GetDirectoryName(path)))
            {
                var outputFileName = $"evidence-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
                return Path.Combine(path, outputFileName);
            }

            return path;
        }
    }
}
