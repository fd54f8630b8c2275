/*
 * Supplies per-scan contexts. The user context comes from the manager for the tenant fixed at
 * construction, and the project context is built directly and returned as an already completed
 * task.
 */
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.UserManagement;
using System.Threading.Tasks;

namespace Peldera.SourceResolver
{
    public sealed class SourceResolverContextProvider : ISourceResolverContextProvider
    {
        private readonly string _tenantId;
        private readonly IUserContextsManager _userContextsManager;

        public SourceResolverContextProvider(string tenantId, IUserContextsManager userContextsManager)
        {
            _tenantId = tenantId;
            _userContextsManager = userContextsManager;
        }

        public IUserContext GetUserContext(ScanArguments scanArguments)
        {
            return _userContextsManager.GetUserContext(_tenantId, scanArguments);
        }
        
        public Task<IProjectContext> CreateProjectContext(string projectRootPath, ScanArguments scanArguments)
        {
            // The cast fixes the Task type argument to IProjectContext, which is needed because
            // Task<T> is not covariant.
            return Task.FromResult(new ProjectContext(projectRootPath, scanArguments) as IProjectContext);
        }
    }
}
