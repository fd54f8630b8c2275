/*
 * Fixed Composer manifest and lock file names, shared as read-only strings.
 */
namespace Peldera.Common
{
    public static class Composer
    {
        public static readonly string ManifestFileName = "composer.json";
        public static readonly string LockFileName = "composer.lock";
    }
}
