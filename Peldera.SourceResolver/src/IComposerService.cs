/*
 * Composer service contract with a settable Composer path and a Clone method. It builds a
 * dependency tree and full and production dependency lists for a project directory, removes a
 * byte-order mark from a composer.json file, and resolves dependencies into a resolution service.
 */
namespace Peldera.SourceResolver
{
    public interface IComposerService : IDependencyService
    {
        string ComposerPath { set; }
        IComposerService Clone();
        ComposerTreeResult GenerateDependencyTree(string projectDirectory);
        ComposerListResult GenerateAllDependencyList(string projectDirectory);
        ComposerListResult GenerateProductionDependencyList(string projectDirectory);
        void RemoveBomEncode(string composerJsonPath);
        void ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string fullFilePath);
    }
}
