/*
 * Yarn service contract that runs a build command, optionally without dev dependencies.
 */
namespace Peldera.SourceResolver.Yarn
{
    public interface IYarnService : IDependencyService
    {
        void RunBuildCommand(string dirPath, bool ignoreDevDependencies = false);
    }
}
