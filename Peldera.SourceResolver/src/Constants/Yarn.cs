/*
 * Holds Yarn file names; the manifest name is read from Npm, so the two always match.
 */
namespace Peldera.SourceResolver.Constants
{
    public static class Yarn
    {
        public static readonly string ManifestFileName = Npm.ManifestFileName;

        public static readonly string ConfigurationFileName = ".yarnrc";

        public static readonly string LockFileName = "yarn.lock";
    }
}
