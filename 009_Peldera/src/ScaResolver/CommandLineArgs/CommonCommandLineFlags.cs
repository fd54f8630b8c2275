using CommandLine;
using Serilog.Events;

namespace ScaResolver.CommandLineArgs
{
    /// <summary>
    /// Options that every scanning or uploading verb takes.
    /// </summary>
    public abstract class CommonCommandLineFlags
    {
        /// <summary>
        /// Offline mode creates no cloud project, so the help text about creation comes from the
        /// online verb.
        /// </summary>
        [Option('n', "project-name", HelpText = "Name of the project to use (if the project doesn't exist, it will be created)")]
        public string ProjectName { get; set; }

        [Option("log-level", HelpText = "Logging level")]
        public LogEventLevel LogLevel { get; set; }

        [Option('q', "quiet", HelpText = "If set, logs will not be written to stdout")]
        public bool IsQuiet { get; set; }

        [Option('c', "config-path", HelpText = "Configuration file location")]
        public string ConfigFileLocation { get; set; }
    }
}
