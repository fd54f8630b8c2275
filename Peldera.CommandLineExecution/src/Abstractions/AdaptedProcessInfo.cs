using System.Collections.Generic;

namespace Peldera.CommandLineExecution.Abstractions
{
    /// <summary>
    /// The process actually started for a command, as decided by an
    /// <see cref="ICommandExecutionInterceptor"/>.
    /// </summary>
    public sealed class AdaptedProcessInfo
    {
        public AdaptedProcessInfo(string processName, string arguments, IDictionary<string, string> environmentVariables = null)
        {
            ProcessName = processName;
            Arguments = arguments;
            EnvironmentVariables = environmentVariables;
        }

        public string ProcessName { get; }

        /// <summary>
        /// The argument string of the process, quoted as for <c>ProcessStartInfo.Arguments</c>.
        /// </summary>
        public string Arguments { get; }

        /// <summary>
        /// The whole environment of the process. When null, the process inherits the current
        /// environment with the variables the caller asked for on top.
        /// </summary>
        public IDictionary<string, string> EnvironmentVariables { get; }
    }
}
