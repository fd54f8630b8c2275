/*
 * Holds the fixed names of the npm manifest, configuration and lock files to look for.
 */
namespace Peldera.SourceResolver.Constants
{
    public static class Npm
    {
        public static readonly string ManifestFileName = "package.json";

        public static readonly string ConfigurationFileName = ".npmrc";

        public static readonly string LockFileName = "package-lock.json";
    }
}
