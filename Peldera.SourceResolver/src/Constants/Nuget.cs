/*
 * Holds the NuGet project file pattern and the fixed configuration and legacy manifest file names.
 */
namespace Peldera.SourceResolver.Constants
{
    public static class Nuget
    {
        /// <summary>
        /// This is an expression-bodied property, so each read builds a new ScanFilePattern instead
        /// of sharing one.
        /// </summary>
        public static ScanFilePattern ManifestFilePattern => new ScanFilePattern("*.csproj");

        public static readonly string ConfigurationFileName = "nuget.config";
        public static readonly string LegacyManifestFileName = "packages.config";
    }
}
