using Peldera.CommandLineExecution.Utilities;

namespace Peldera.SourceResolver
{
    public static class PathUtil
    {
        public static string SanitizeFilePath(string filePath)
        {
            return string.IsNullOrEmpty(filePath) || !filePath.Contains(" ")
                ? filePath
                : OperatingSystem.IsWindows()
                    ? $"\"{filePath}\""
                    : $"'{filePath}'";
        }
    }
}
