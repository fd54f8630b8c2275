/*
 * Restricts a folder to one user and marks files as executable by running shell commands through a
 * local command-line service, starting from the current directory. On Windows both operations
 * return at once and do nothing. A non-zero exit code raises UserManagementException carrying the
 * command's error text, and on success the command's output is logged at debug level.
 */
using System;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.CommandLineExecution.Implementations;
using Peldera.CommandLineExecution.Utilities;
using Peldera.Logging.Abstractions.Interfaces;
using OperatingSystem = Peldera.CommandLineExecution.Utilities.OperatingSystem;

namespace Peldera.SourceResolver.UserManagement
{
    public sealed class PermissionsManager : IPermissionsManager
    {
        private readonly ICommandLineService _commandLineService;

        private static readonly IExtendedLogger Logger =
            Logging.Logger.LogManager.GetCurrentClassLogger();

        public PermissionsManager()
        {
            // Each instance builds its own LocalCommandLineService with a logger for that class,
            // rather than receiving one.
            _commandLineService = new LocalCommandLineService(Logging.Logger.LogManager.GetLogger(typeof(LocalCommandLineService)));
        }

        public void AssignExclusivePermissions(string path, IUserContext userContext)
        {
            if (OperatingSystem.IsWindows())
            {
                return; // Not working on Windows
            }

            // Runs a script under ./scripts, relative to the working directory, passing the path
            // in double quotes and the numeric user id, so the script must be present there when
            // the process runs.
            var executionResult = _commandLineService.ExecuteCommand(
                "./",
                $@"./scripts/set-folder-permissions.sh ""{path}"" {userContext.UserId}"
            );

            if (executionResult.ExitCode != 0)
            {
                throw new UserManagementException("Failed to assign exclusive permissions on folder '" +
                                                  path +
                                                  "' to user '" +
                                                  userContext.Username +
                                                  "': $" + executionResult.Error);
            }
            else
            {
                Logger.Debug("Applying exclusive user permissions:" + Environment.NewLine +
                             executionResult.Output);
            }
        }

        public void MakeFileExecutable(string path, IUserContext userContext)
        {
            if (OperatingSystem.IsWindows())
            {
                return; // Not working on Windows
            }

            // chmod u+x adds execute permission for the file's owner, which may not be the
            // context's user.
            var executionResult = _commandLineService.ExecuteCommand(
                "./",
                "chmod u+x \"" + path + "\""
            );

            if (executionResult.ExitCode != 0)
            {
                throw new UserManagementException("Failed to make the file at '" +
                                                  path +
                                                  "' executable for user '" +
                                                  userContext.Username +
                                                  "': $" + executionResult.Error);
            }
            else
            {
                Logger.Debug($"Made the file {path} executable:" + Environment.NewLine + executionResult.Output);
            }
        }
    }
}
