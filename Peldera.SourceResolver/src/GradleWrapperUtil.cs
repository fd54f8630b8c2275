/*
 * Inspects and edits the Gradle wrapper files in a project directory. It checks that the wrapper
 * files are present and finds the distributionUrl line in gradle-wrapper.properties. From that
 * line it reads the major version, and it can rewrite one line by index. GetDistributionUrlEntry
 * supplies the line index that ReplaceLine expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver
{
    public static class GradleWrapperUtil
    {
        private static readonly string WrapperJarPath = Path.Combine("gradle", "wrapper", "gradle-wrapper.jar");
        private static readonly string WrapperPropertiesPath = Path.Combine("gradle", "wrapper", "gradle-wrapper.properties");
        /// <summary>
        /// Captures the single digit after "gradle-" that follows a slash and comes before
        /// ".digit". Example: ".../gradle-7.6-bin.zip" yields 7.
        /// </summary>
        private static readonly Lazy<Regex> LazyGradleVersionRegex =
            new Lazy<Regex>(() => new Regex(@".+/gradle-(?<Version>\d)\.\d.+\.zip"));

        private const string WrapperScriptUnixBasedPath = "gradlew";
        private const string WrapperScriptWindowsPath = "gradlew.bat";
        /// <summary>
        /// Kept lowercase because each line is lowercased before comparison, which makes the key
        /// match case-insensitive.
        /// </summary>
        private const string DistributionUrlKey = "distributionurl";
        private const string VersionGroupKey = "Version";

        public static bool IsWrapperInstalled(string baseDirectory) =>
            (File.Exists(Path.Combine(baseDirectory, WrapperScriptUnixBasedPath)) || File.Exists(Path.Combine(baseDirectory, WrapperScriptWindowsPath)))
            && File.Exists(Path.Combine(baseDirectory, WrapperJarPath))
            && File.Exists(Path.Combine(baseDirectory, WrapperPropertiesPath));

        /// <summary>
        /// When no line matches, FirstOrDefault gives (null, 0), so index 0 means nothing unless
        /// text is non-null.
        /// </summary>
        public static (string text, int index) GetDistributionUrlEntry(string basePath) => ReadLines(basePath)
            .Select((line, index) => (line, index))
            .FirstOrDefault(line => line.line.ToLower().StartsWith(DistributionUrlKey));

        private static IEnumerable<string> ReadLines(string basePath) => File.ReadLines(Path.Combine(basePath, WrapperPropertiesPath));
        private static void WriteLines(string basePath, IEnumerable<string> lines) => File.WriteAllLines(Path.Combine(basePath, WrapperPropertiesPath), lines);

        public static int EvaluateGradleVersionInUse(string baseDirectory)
        {
            var (text, _) = GetDistributionUrlEntry(baseDirectory);
            if (string.IsNullOrWhiteSpace(text))
                throw new PrerequisiteException(
                    $"Cannot find the Gradle wrapper distribution URL inside the directory {baseDirectory}",
                    ResolvingModuleType.Gradle);

            var match = LazyGradleVersionRegex.Value.Match(text);
            if (!match.Success || !match.Groups[VersionGroupKey].Success)
                throw new PrerequisiteException(
                    $"Cannot evaluate the Gradle wrapper version from distribution URL entry: {text}",
                    ResolvingModuleType.Gradle);

            // The group matched a single digit, so parsing always succeeds.
            return int.Parse(match.Groups[VersionGroupKey].Value);
        }

        public static void ReplaceLine(string basePath, string text, int index)
        {
            // ToArray reads the whole file before WriteAllLines reopens it for writing. An index
            // outside the file throws IndexOutOfRangeException.
            var lines = ReadLines(basePath).ToArray();
            lines[index] = text;
            WriteLines(basePath, lines);
        }
    }
}
