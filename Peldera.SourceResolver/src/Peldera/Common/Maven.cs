/*
 * Fixed Maven project file and settings file names as read-only strings.
 */
namespace Peldera.Common
{
    public static class Maven
    {
        public static readonly string ManifestFileName = "pom.xml";
        public static readonly string ConfigurationFileName = "settings.xml";
    }
}
