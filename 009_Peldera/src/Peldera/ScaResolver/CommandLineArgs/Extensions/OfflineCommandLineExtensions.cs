using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver;

namespace Peldera.ScaResolver.CommandLineArgs.Extensions
{
    /// <summary>
    /// Extensions class for the <see cref="OfflineCommandLineFlags"/> flags
    /// </summary>
    public static class OfflineCommandLineExtensions
    {
        /// <summary>
        /// This builds the offline configuration, with flags taking priority over the settings
        /// file. Missing required values throw ArgumentException while the object initializer runs.
        /// </summary>
        public static ScaResolverConfiguration HandleParsedFlags(this OfflineCommandLineFlags flags, IScaResolverConfiguration configuration)
        {
            var result = new ScaResolverConfiguration
            {
                Mode = ExecutionMode.Offline,
                Quiet = flags.IsQuiet,
                LogLevel = flags.LogLevel.Or(configuration.LogLevel, Serilog.Events.LogEventLevel.Verbose),
                ExcludePatterns = flags.ExcludePatterns.Or(configuration.ExcludePatterns),
                ScanPath = Path.GetFullPath(flags.ScanPath),
                ProjectName = flags.ProjectName.Or(configuration.ProjectName).ThrowIfNull("ProjectName"),
                LogsDirectory = configuration.LogsDirectory.ThrowIfNull("LogsDirectory"),
                ResolverResultPath = flags.ResolverResultPath.Or(configuration.ResolverResultPath).AdjustResultsPath().ThrowIfNull("ResolverResultPath"),
                PythonVersion = flags.PythonVersion.Or(configuration.PythonVersion).Or(null),
                IgnoreDevDependencies = flags.IgnoreDevDependencies.Or(configuration.IgnoreDevDependencies),
                ExtractArchives = flags.ExtractArchives.Trim().EmptyIfNull().ToList(),
                ExtractDepth = flags.ExtractDepth,
                AdditionalScanArguments = new Dictionary<DependencyType, string>(),
                GradleDevDependenciesScopes = flags.GradleDevDependenciesScopes.Trim().EmptyIfNull().ToList(),
                GradleIncludeScopes = flags.GradleIncludeScopes.Trim().EmptyIfNull().ToList(),
                GradleExcludedScopes = flags.GradleExcludedScopes.Trim().EmptyIfNull().ToList(),
                GradleModulesToIgnore = flags.GradleModulesToIgnore.Trim().EmptyIfNull().ToList()
            };

            // These run after construction because they fill the empty AdditionalScanArguments
            // dictionary made above.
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

            return result;
        }

        /// <summary>
        /// This turns the result path into a full file path and creates the folders it needs. A
        /// path with ".json" anywhere in it is treated as a file and its parent folder is created;
        /// otherwise the path is created as a folder and gets a timestamped file name, e.g.
        /// results-20240101-120000123.json.
        /// </summary>
        private static string AdjustResultsPath(this string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            path = Path.GetFullPath(path);
            if (path.Contains(".json"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                return path;
            }

            // IsDirectory creates the folder first, so when no file is there this check is always
            // true.
            if (!IsDirectory(path))
            {
                return path;
            }

            var outputFileName = $"results-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
            return Path.Combine(path, outputFileName);
        }

        private static bool IsDirectory(string path)
        {
            // If a file with this name already exists, this call throws instead of returning
            // false.
            Directory.CreateDirectory(path);
            return ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory);
        }
    }
}
