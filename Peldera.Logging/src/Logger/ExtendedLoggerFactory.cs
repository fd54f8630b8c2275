using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Peldera.Infra;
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
            Ensure.NotNull(nameof(configuration), configuration);

            var loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.Is(ParseLevel(configuration.LogEventLevel))
                .Enrich.FromLogContext();

            if (enrichers != null)
            {
                loggerConfiguration.Enrich.With(enrichers.Where(enricher => enricher != null).ToArray());
            }

            var formatter = configuration.Pretty
                ? (ITextFormatter) new PrettyTextFormatter()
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
                var path = Path.Combine(configuration.LogFileLocation, GetFileNamePrefix() + "-" + FileExtension);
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
        /// Reads the name of a Serilog level. A level that Configuration.ini gives as a number
        /// naming no level (e.g. LogLevel=42) arrives as that number and gives Information.
        /// </summary>
        private static LogEventLevel ParseLevel(string value)
        {
            var level = Enum.Parse<LogEventLevel>(value);

            return Enum.IsDefined(level) ? level : LogEventLevel.Information;
        }

        private static string GetFileNamePrefix()
        {
            var name = Assembly.GetEntryAssembly()?.GetName().Name;

            return string.IsNullOrWhiteSpace(name) ? DefaultFileNamePrefix : name;
        }
    }
}
