using System.Collections.Generic;

namespace Peldera.CommandLineExecution.Abstractions
{
    /// <summary>
    /// Rewrites the process that runs a command, e.g. to run it as another user or with another
    /// environment.
    /// </summary>
    public interface ICommandExecutionInterceptor
    {
        /// <summary>
        /// Receives the shell and its arguments (on Unix <c>-c</c> followed by the quoted command)
        /// and the variables the caller asked for, which may be null.
        /// </summary>
        AdaptedProcessInfo AdaptExecutionParams(string processName, string processArgs, IDictionary<string, string> environmentVariables);
    }
}
