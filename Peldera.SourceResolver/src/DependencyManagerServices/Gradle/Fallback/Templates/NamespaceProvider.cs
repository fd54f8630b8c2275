/*
 * Non-instantiable type, passed as the type argument when the Android template's embedded resource
 * key is built.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Templates
{
    public sealed class NamespaceProvider
    {
        private NamespaceProvider()
        {
        }
    }
}
