using System.Collections.Generic;

namespace Peldera.CommandLineExecution.Abstractions
{
    /// <summary>
    /// Runs shell command lines (bash -c, or cmd /c on Windows) and reports their result.
    /// </summary>
    public interface ICommandLineService
    {
        /// <summary>
        /// Runs the command in the working directory. Standard error is always kept; standard
        /// output only when retrieveOutput is true.
        /// </summary>
        ProcessOutput ExecuteCommand(string workingDirectory, string command, bool retrieveOutput = true,
            IDictionary<string, string> environmentVariables = null);

        /// <summary>
        /// Runs the command in the working directory, keeping the streams that capture names.
        /// </summary>
        ProcessOutput ExecuteCommand(string workingDirectory, string command, ProcessCapture capture,
            IDictionary<string, string> environmentVariables = null);

        /// <summary>
        /// Runs the command with its standard output sent to a temporary file, and returns the
        /// file's content as Output (also when the command fails) with the standard error.
        /// </summary>
        ProcessOutput ExecuteCommandAndReadOutputFile(string workingDirectory, string command);

        /// <summary>
        /// Whether the command exits with code 0 when run from the temporary directory.
        /// </summary>
        bool IsCommandSuccessfullyExecuted(string command);

        /// <summary>
        /// Whether the command exits with code 0 when run from the working directory.
        /// </summary>
        bool IsCommandSuccessfullyExecuted(string workingDirectory, string command);
    }
}
