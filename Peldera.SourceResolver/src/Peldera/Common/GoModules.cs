/*
 * Fixed Go modules manifest and checksum file names as read-only strings.
 */
namespace Peldera.Common
{
    public static class GoModules
    {
        public static readonly string ManifestFileName = "go.mod";
        public static readonly string LockFileName = "go.sum";
    }
}
