/*
 * Supplies the default user and project contexts, building both straight from the scan arguments.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Services;

namespace Peldera.SourceResolver.UserManagement
{
    public sealed class DefaultContextProvider : ISourceResolverContextProvider
    {
        public IUserContext GetUserContext(ScanArguments scanArguments)
        {
            return new DefaultUserContext(scanArguments);
        }

        public Task<IProjectContext> CreateProjectContext(string projectRootPath, ScanArguments scanArguments)
        {
            // The project context is built synchronously and returned as an already completed
            // task.
            return Task.FromResult((IProjectContext)new ProjectContext(projectRootPath, scanArguments));
        }

    }
}
