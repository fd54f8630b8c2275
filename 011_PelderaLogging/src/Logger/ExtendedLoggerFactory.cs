using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;

namespace Peldera.Logging.Logger
{
    /// <summary>
    /// Builds the Serilog pipeline (console, dated file, minimum level, enrichers) that the loggers
    /// of <see cref="LogManager"/> write to once it is handed to <see cref="LogManager.Initialize"/>.
    /// </summary>
    public sealed class ExtendedLoggerFactory : IDisposable
    {
        private const string DefaultFileNamePrefix = "log";
        private const string FileExtension = ".log";

        private readonly Serilog.Core.Logger _rootLogger;

        public ExtendedLoggerFactory(CustomLoggerConfiguration configuration, List<ILogEventEnricher> enrichers)
        {
            ArgumentNullException.ThrowIfNull(configuration);

            LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.Is(ParseLevel(configuration.LogEventLevel))
                .Enrich.FromLogContext();

            if (enrichers != null)
            {
                loggerConfiguration.Enrich.With(enrichers.Where(enricher => enricher != null).ToArray());
            }

            ITextFormatter formatter = configuration.Pretty
                ? new PrettyTextFormatter()
                : new JsonFormatter(renderMessage: true);

            if (configuration.EnableStdout)
            {
                loggerConfiguration.WriteTo.Console(formatter);
            }

            if (!string.IsNullOrWhiteSpace(configuration.LogFileLocation))
            {
                Directory.CreateDirectory(configuration.LogFileLocation);

                // The rolling sink puts the date between the prefix and the extension, e.g.
                // ScaResolver-20240131.log. Unbuffered, each event reaches the file before the
                // call returns, so nothing is lost when the process ends through Environment.Exit.
                string path = Path.Combine(configuration.LogFileLocation, GetFileNamePrefix() + "-" + FileExtension);
                loggerConfiguration.WriteTo.File(
                    formatter,
                    path,
                    rollingInterval: RollingInterval.Day,
                    buffered: false);
            }

            _rootLogger = loggerConfiguration.CreateLogger();
        }

        /// <summary>
        /// Closes the sinks; loggers keep working and write nothing afterwards.
        /// </summary>
        public void Dispose()
        {
            _rootLogger.Dispose();
        }

        internal Serilog.ILogger CreateSerilogLogger(string name)
        {
            return _rootLogger.ForContext(Constants.SourceContextPropertyName, name);
        }

        /// <summary>
        /// Reads a Serilog level name, case-insensitively.
        /// </summary>
        private static LogEventLevel ParseLevel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return LogEventLevel.Information;
            }

            string name = value.Trim();

            if (Enum.TryParse(name, ignoreCase: true, out LogEventLevel level) && Enum.IsDefined(level) && !char.IsDigit(name[0]))
            {
                return level;
            }

            return LogEventLevel.Information;
        }

        private static string GetFileNamePrefix()
        {
            string name = Assembly.GetEntryAssembly()?.GetName().Name;

            return string.IsNullOrWhiteSpace(name) ? DefaultFileNamePrefix : name;
        }
    }
}
