/*
 * Yarn file names, with the manifest name taken from Npm so both share it, plus fixed
 * configuration and lock names.
 */
namespace Peldera.Common
{
    public static class Yarn
    {
        public static readonly string ManifestFileName = Npm.ManifestFileName;
        public static readonly string ConfigurationFileName = ".yarnrc";
        public static readonly string LockFileName = "yarn.lock";
    }
}
