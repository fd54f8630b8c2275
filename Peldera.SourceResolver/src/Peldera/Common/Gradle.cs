/*
 * Fixed Gradle build script names, in the Groovy and Kotlin forms.
 */
namespace Peldera.Common
{
    public static class Gradle
    {
        public static readonly string ManifestFileName = "build.gradle";
        public static readonly string ManifestExtensionFileName = "build.gradle.kts";
    }
}
