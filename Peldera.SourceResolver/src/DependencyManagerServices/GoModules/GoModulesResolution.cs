/*
 * Go modules constants: the version command, a scope name and a context key for the manifest, plus
 * GoModulesCli, a type argument that tags command arguments and output as Go ones.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.GoModules
{
    public static class GoModulesResolution
    {
        public const string GetGoVersion = "go version";
        public abstract class GoModulesCli
        {
            protected GoModulesCli() {}
        }

        public const string GoModulesResolutionScope = "GoModulesDependencyResolution";
        public static readonly string ManifestFileContextKey = $"{nameof(GoModulesResolution)}_MANIFEST_FILE";
    }
}
