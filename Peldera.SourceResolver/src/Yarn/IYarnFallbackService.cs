/*
 * Applies a Yarn fallback to a package.json path, optionally skipping dev dependencies.
 */
namespace Peldera.SourceResolver.Yarn
{
    public interface IYarnFallbackService
    {
        void ApplyFallbackSystem(string packageJsonFilePath, bool ignoreDevDependencies = false);
    }
}
