/*
 * User context for running commands as a given Unix user and group. Outside Windows it rewrites
 * every command into a setpriv call that switches to those ids and runs the arguments through bash
 * -c, with an environment built from the user's home and a few variables taken from this process.
 * On that path, temp and user files live under /home/<username>; on Windows, commands and paths
 * pass through unchanged.
 */
using System;
using System.Collections.Generic;
using Peldera.CommandLineExecution.Abstractions;
using OperatingSystem = Peldera.CommandLineExecution.Utilities.OperatingSystem;

namespace Peldera.SourceResolver.UserManagement
{
    public sealed class UserContext : IUserContext
    {
        private readonly IScanArguments _scanArguments;

        public UserContext(ushort userId, ushort groupId, string username, IScanArguments scanArguments)
        {
            _scanArguments = scanArguments;
            UserId = userId;
            GroupId = groupId;
            Username = username;
        }

        public ushort UserId { get; }

        public ushort GroupId { get; }

        public string Username { get; }

        public AdaptedProcessInfo AdaptExecutionParams(string processName, string args, IDictionary<string, string> environmentVariables)
        {
            if (OperatingSystem.IsWindows())
            {
                // On Windows the caller's and the scan's environment variables are not passed on.
                return new AdaptedProcessInfo(processName, args);
            }
            if (args.StartsWith("-c"))
            {
                // A leading "-c" is removed because the rewritten command supplies its own bash
                // -c, so "-c make all" becomes "make all"; the remaining text is appended as
                // given, so any quoting it needs must already be present.
                args = args.Substring("-c".Length).Trim();
            }

            // setpriv sets the real and effective user and group ids and clears supplementary
            // groups before it starts bash.
            return new AdaptedProcessInfo(
                "setpriv",
                $"--reuid {UserId} --regid {GroupId} --clear-groups bash -c {args}",
                GetUserEnvironmentVariables()
                    .OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                    .OverrideWithValuesFrom(environmentVariables)
            );
        }

        public string GetTempFilePath()
        {
            return OperatingSystem.IsWindows()
                ? System.IO.Path.GetTempFileName()
                : $"/home/{Username}/{System.IO.Path.GetRandomFileName()}";
        }

        public string GetUserFilePath()
        {
            return OperatingSystem.IsWindows()
                ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile)
                : $"/home/{Username}";
        }

        private IDictionary<string, string> GetUserEnvironmentVariables()
        {
            // The base environment is HOME plus five variables copied from this process; any of
            // those that is unset is stored as null.
            return new Dictionary<string, string>
            {
                 { "HOME", "/home/" + Username },
                 { "PATH", Environment.GetEnvironmentVariable("PATH") },
                 { "JAVA_HOME", Environment.GetEnvironmentVariable("JAVA_HOME") },
                 { "KOTLIN_HOME", Environment.GetEnvironmentVariable("KOTLIN_HOME") },
                 { "ANDROID_HOME", Environment.GetEnvironmentVariable("ANDROID_HOME") },
                 { "GRADLE_HOME", Environment.GetEnvironmentVariable("GRADLE_HOME") }
            };
        }

    }
}
