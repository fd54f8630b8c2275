/*
 * Looks for a named configuration file in a fixed folder directly under the base directory and
 * returns its full path, or null when no such file exists on disk.
 */
using System.IO;

namespace Peldera.SourceResolver
{
    public sealed class ConfigurationFileProvider : IConfigurationFileProvider
    {
        private const string ConfigurationFilesFolder = ".dormevia.configurations";

        public string GetConfigurationFilePath(string baseDirectory, string configurationFileName)
        {
            var expectedFilePath = GenerateExpectedFilePath(baseDirectory, configurationFileName);

            // Existence is checked on the real disk through File, not through an injected file
            // system.
            if (!File.Exists(expectedFilePath))
            {
                return null;
            }

            return expectedFilePath;
        }

        private static string GenerateExpectedFilePath(string baseDirectory, string configurationFileName)
        {
            return Path.Combine(baseDirectory, ConfigurationFilesFolder, configurationFileName);
        }
    }
}
