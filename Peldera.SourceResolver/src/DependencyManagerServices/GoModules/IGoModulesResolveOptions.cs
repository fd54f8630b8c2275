/*
 * Read-only Go modules settings: manifest file, lock file, and a flag to skip resolving the file.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.GoModules
{
    public interface IGoModulesResolveOptions
    {
        public string ManifestFile { get; }
        public string LockFile { get; }
        public bool FileShouldNotBeResolved { get; }
    }
}
