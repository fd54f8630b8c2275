/*
 * Checks a directory for the Gradle wrapper's files and reads the distribution URL line from the
 * wrapper properties file. Paths are relative to the directory passed in.
 */
using System.IO;
using System.Linq;

namespace Peldera.SourceResolver
{
   public static class GradleWrapperValidationUtil
    {

        private static readonly string WrapperJarPath = Path.Combine("gradle", "wrapper", "gradle-wrapper.jar");
        private static readonly string WrapperPropertiesPath = Path.Combine("gradle", "wrapper", "gradle-wrapper.properties");
        private const string WrapperScriptUnixBasedPath = "gradlew";
        private const string WrapperScriptWindowsPath = "gradlew.bat";
        /// <summary>
        /// Kept lower-case because it is compared against a lower-cased line.
        /// </summary>
        private const string DistributionUrlKey = "distributionurl";

        public static bool IsWrapperInstalled(string baseDirectory)
        {
            // Either wrapper script suffices, but both the wrapper jar and the properties file
            // must exist.
            return (File.Exists(Path.Combine(baseDirectory, WrapperScriptUnixBasedPath)) ||
                   File.Exists(Path.Combine(baseDirectory, WrapperScriptWindowsPath))) &&
                   File.Exists(Path.Combine(baseDirectory, WrapperJarPath)) &&
                   File.Exists(Path.Combine(baseDirectory, WrapperPropertiesPath));
        }

        public static string GetDistributionUrlEntry(string basePath)
        {
            // Returns the whole first matching line, key and value included, or null if no line
            // matches. Lower-casing the line lets "distributionUrl" match. File.ReadLines throws
            // if the properties file is missing.
            return File
                .ReadLines(Path.Combine(basePath, WrapperPropertiesPath)).FirstOrDefault(c => c.ToLower().StartsWith(DistributionUrlKey));
        }
    }
}
