/*
 * Fixed sbt build definition file name as a read-only string.
 */
namespace Peldera.Common
{
    public static class Sbt
    {
        public static readonly string ManifestFileName = "build.sbt";
    }
}
