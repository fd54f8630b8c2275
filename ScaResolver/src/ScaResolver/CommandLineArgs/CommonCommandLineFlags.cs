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
        /// Offline, online and upload share this help text, but only online and upload create the
        /// project; offline creates no cloud project.
        /// </summary>
        [Option('n', "project-name", HelpText = "Name of the project to use (if the project doesn't exist, it will be created)")]
        public string ProjectName { get; set; }

        /// <summary>
        /// Verbose is the enum default, so an explicit --log-level Verbose can't be told apart from
        /// an unset one and falls back to the settings file.
        /// </summary>
        [Option("log-level", HelpText = "Logging level")]
        public LogEventLevel LogLevel { get; set; }

        [Option('q', "quiet", HelpText = "If set, logs will not be written to stdout")]
        public bool IsQuiet { get; set; }

        [Option('c', "config-path", HelpText = "Configuration file location")]
        public string ConfigFileLocation { get; set; }
    }
}
