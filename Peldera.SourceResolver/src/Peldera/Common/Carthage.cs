/*
 * Fixed Carthage file names: the manifest, its private variant, and the resolved file.
 */
namespace Peldera.Common
{
    public static class Carthage
    {
        public static readonly string ManifestFileName = "Cartfile";
        public static readonly string PrivateManifestFileName = "Cartfile.private";
        public static readonly string ResolvedManifestFileName = "Cartfile.resolved";
    }
}
