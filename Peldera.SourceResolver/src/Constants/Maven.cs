/*
 * Holds the fixed file names used to find a Maven project and its settings.
 */
namespace Peldera.SourceResolver.Constants
{
    public static class Maven
    {
        public static readonly string ManifestFileName = "pom.xml";

        public static readonly string ConfigurationFileName = "settings.xml";
    }
}
