using System;
using System.IO;
using ScaResolver.Configuration;

namespace ScaResolver.CommandLineArgs.Extensions
{
    /// <summary>
    /// Extensions class for the <see cref="OfflineCommandLineFlags"/> flags
    /// </summary>
    public static class OfflineCommandLineExtensions
    {
        /// <summary>
        /// This builds the offline configuration, with flags taking priority over the settings
        /// file. Missing required values (project name, logs directory, result path) throw
        /// ArgumentException.
        /// </summary>
        public static ScaResolverConfiguration HandleParsedFlags(this OfflineCommandLineFlags flags, IScaResolverConfiguration configuration)
        {
            var result = flags.HandleSourceResolverParsedFlags(configuration, ExecutionMode.Offline);
            result.ResolverResultPath = flags.ResolverResultPath.Or(configuration.ResolverResultPath).AdjustResultsPath().ThrowIfNull("ResolverResultPath");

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
