/*
 * Quotes file paths that contain spaces for use on a command line, and tests whether one directory
 * path lies within another by comparing the strings only, with no file-system access.
 */
using Peldera.CommandLineExecution.Utilities;

namespace Peldera.SourceResolver
{
    public static class PathUtil
    {
        public static string SanitizeFilePath(string filePath)
        {
            // A null or empty path, or one with no space, comes back unchanged; any other path is
            // wrapped in double quotes on Windows and single quotes elsewhere, so my dir becomes
            // 'my dir' on Linux.
            return string.IsNullOrEmpty(filePath) || !filePath.Contains(" ")
                ? filePath
                : OperatingSystem.IsWindows()
                    ? $"\"{filePath}\""
                    : $"'{filePath}'";
        }

        /// <summary>
        /// True when directory is parentDirectory or lies below it, a whole folder name at a time,
        /// so "app2" is not under "app". An empty parent (the scan root) holds every directory.
        /// </summary>
        public static bool IsSameOrSubDirectory(string directory, string parentDirectory)
        {
            // Both the primary and the alternate separator are tried after the parent name, and
            // the comparison is case-sensitive, so "App/x" is not under "app".
            return parentDirectory.Length == 0
                || directory == parentDirectory
                || directory.StartsWith(parentDirectory + System.IO.Path.DirectorySeparatorChar)
                || directory.StartsWith(parentDirectory + System.IO.Path.AltDirectorySeparatorChar);
        }
    }
}
