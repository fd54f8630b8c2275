/*
 * Fixed Bower manifest and configuration file names, used by BowerService to locate files.
 */
namespace Peldera.Common
{
    public static class Bower
    {
        public static readonly string ManifestFileName = "bower.json";
        public static readonly string ConfigurationFileName = ".bowerrc";
    }
}
