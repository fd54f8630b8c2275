/*
 * Fixed Ivy module descriptor and build file names as read-only strings.
 */
namespace Peldera.Common
{
    public static class Ivy
    {
        public static readonly string ManifestFileName = "ivy.xml";
        public static readonly string BuildFileName = "build.xml";
    }
}
