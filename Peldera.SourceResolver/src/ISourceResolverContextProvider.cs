/*
 * Supplies per-scan contexts: a user context from scan arguments and, asynchronously, a project
 * context for a project root path.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.UserManagement;

namespace Peldera.SourceResolver
{
    public interface ISourceResolverContextProvider
    {
        IUserContext GetUserContext(ScanArguments scanArguments);
        Task<IProjectContext> CreateProjectContext(string projectRootPath, ScanArguments scanArguments);
    }
}
