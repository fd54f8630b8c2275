/*
 * A project file scan pattern, built anew on each read, plus fixed NuGet configuration and legacy
 * package list names.
 */
using Peldera.SourceResolver;

namespace Peldera.Common
{
    public static class Nuget
    {
        public static ScanFilePattern ManifestFilePattern => new ScanFilePattern("*.csproj");

        public static readonly string ConfigurationFileName = "nuget.config";
        public static readonly string LegacyManifestFileName = "packages.config";
    }
}
