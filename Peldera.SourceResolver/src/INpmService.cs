/*
 * npm service contract with write-only settings for the npm path and two command formats, plus
 * methods to read the package-lock config value, generate a lock file, list the dependency tree,
 * install, and clone.
 */
namespace Peldera.SourceResolver
{
    public interface INpmService : IDependencyService
    {
        string NpmPath { set; }
        string NpmInstallDependenciesCommandFormat { set; }
        string NpmCommandToCreatePackageLockFileFormat { set; }
        bool GetPackageLockConfigValue(string dirPath);
        void GeneratePackageLockFile(string dirPath, bool shouldResolvePartialResults, string configFilePath = null);
        NpmListResult GenerateDependencyTree(string dirPath);
        INpmService Clone();
        void RunInstallCommand(string dirPath, string configFilePath = null);
    }
}
