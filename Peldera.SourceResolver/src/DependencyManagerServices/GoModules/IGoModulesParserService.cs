/*
 * Contract that parses Go module graph text into the given resolution service.
 */
namespace Peldera.SourceResolver.DependencyManagerServices.GoModules
{
    public interface IGoModulesParserService
    {
        public void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph);
    }
}
