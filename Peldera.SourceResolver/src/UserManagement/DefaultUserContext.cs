/*
 * User context that leaves the process name and arguments unchanged and uses this process's full
 * environment as the base for every command, under the fixed name "root".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Peldera.CommandLineExecution.Abstractions;

namespace Peldera.SourceResolver.UserManagement
{
    public sealed class DefaultUserContext : IUserContext
    {
        /// <summary>
        /// Never assigned, so it is always 0.
        /// </summary>
        public ushort UserId { get; }

        public string Username { get; } = "root";
        
        private readonly IScanArguments _scanArguments;

        public DefaultUserContext(IScanArguments scanArguments)
        {
            _scanArguments = scanArguments;
        }

        public string GetTempFilePath()
        {
            // GetTempFileName creates an empty file in the system temp folder and returns that
            // file's path.
            return System.IO.Path.GetTempFileName();
        }

        public string GetUserFilePath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        }

        private static IDictionary<string, string> GetDefaultEnvironmentVariables()
        {
            // Copies every variable of the current process, with keys and values cast to string.
            return System.Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToDictionary(entry => (string) entry.Key, entry => (string) entry.Value);
        }

        public AdaptedProcessInfo AdaptExecutionParams(string processName, string processArgs, IDictionary<string, string> environmentVariables)
        {
            // The environment is built in layers: first the process variables, then the scan's
            // variables, then the caller's, each layer applied through OverrideWithValuesFrom.
            return new AdaptedProcessInfo(
                processName,
                processArgs,
                GetDefaultEnvironmentVariables()
                    .OverrideWithValuesFrom(_scanArguments.EnvironmentVariables)
                    .OverrideWithValuesFrom(environmentVariables)
            );
        }
    }

}
