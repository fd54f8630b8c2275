using Peldera.CommandLineExecution.Abstractions;

namespace Peldera.SourceResolver.UserManagement
{
    /// <summary>
    /// Abstration around a user context.
    /// Includes all the relevant details for a shell user.
    /// As well as a reference to an <code>ICommandExecutionInterceptor</code>
    /// in charge of intercepting commands to enforce the nature of this context
    /// that is, particular users with elevated or degraded permissions.
    /// </summary>
    public interface IUserContext
        : ICommandExecutionInterceptor, IFileSystemUtility
    {
        /// <summary>
        /// UserId is a ushort, so ids above 65535 cannot be represented.
        /// </summary>
        ushort UserId { get; }
        string Username { get; }

        string GetUserFilePath();
    }
}
