/*
 * sbt service contract: a per-directory install check and resolution into text tree rows.
 */
namespace Peldera.SourceResolver
{
    public interface ISbtService : IDependencyService
    {
        DependencyServiceResolutionResult<SbtTextTreeRow> ResolveDependencies(string fullFilePath);
        bool IsInstalled(string projectDirectory);
    }
}
