/*
 * Fixed CocoaPods manifest and lock file names, shared as read-only strings.
 */
namespace Peldera.Common
{
    public static class CocoaPods
    {
        public static readonly string ManifestFileName = "Podfile";
        public static readonly string LockFileName = "Podfile.lock";
    }
}
