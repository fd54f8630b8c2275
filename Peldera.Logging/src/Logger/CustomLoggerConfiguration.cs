namespace Peldera.Logging.Logger
{
    /// <summary>
    /// Settings of the sinks built by <see cref="ExtendedLoggerFactory"/>.
    /// </summary>
    public class CustomLoggerConfiguration
    {
        /// <summary>
        /// Readable text lines when true, one JSON object per event otherwise.
        /// </summary>
        public bool Pretty { get; set; }

        /// <summary>
        /// Folder that receives the dated log files; created when missing. No file is written when
        /// empty.
        /// </summary>
        public string LogFileLocation { get; set; }

        /// <summary>
        /// Also writes the events to the standard output.
        /// </summary>
        public bool EnableStdout { get; set; }

        /// <summary>
        /// Name of the minimum Serilog level ("Verbose", "Debug", "Information", "Warning",
        /// "Error", "Fatal"); "Information" when it is a number that names no level.
        /// </summary>
        public string LogEventLevel { get; set; }
    }
}
