namespace Peldera.CommandLineExecution.Abstractions
{
    /// <summary>
    /// Result of one command: what it wrote and how it ended.
    /// </summary>
    public sealed class ProcessOutput
    {
        public ProcessOutput(string output, string error, int exitCode)
        {
            Output = output;
            Error = error;
            ExitCode = exitCode;
        }

        /// <summary>
        /// Standard output without trailing line breaks; empty when it was not captured.
        /// </summary>
        public string Output { get; }

        /// <summary>
        /// Standard error without trailing line breaks; empty when it was not captured. When the
        /// command could not be started, the reason.
        /// </summary>
        public string Error { get; }

        /// <summary>
        /// Exit code of the command; -1 when it could not be started.
        /// </summary>
        public int ExitCode { get; }
    }
}
