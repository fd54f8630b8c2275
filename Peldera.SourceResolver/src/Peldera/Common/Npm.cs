/*
 * Fixed npm file names: the manifest, the configuration, the lock file and the shrinkwrap file,
 * with Yarn reusing the manifest name from here.
 */
namespace Peldera.Common
{
    public static class Npm
    {
        public static readonly string ManifestFileName = "package.json";
        public static readonly string ConfigurationFileName = ".npmrc";
        public static readonly string LockFileName = "package-lock.json";
        public static readonly string ShrinkwrapFileName = "npm-shrinkwrap.json";
    }
}
