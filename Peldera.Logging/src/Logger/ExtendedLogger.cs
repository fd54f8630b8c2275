using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Serilog.Events;
using Serilog.Parsing;

namespace Peldera.Logging.Logger
{
    /// <summary>
    /// A named logger that looks up the factory of <see cref="LogManager"/> at each call, so that
    /// loggers taken before <see cref="LogManager.Initialize"/> write once it has run (and write
    /// nothing before).
    /// </summary>
    internal sealed class ExtendedLogger : IExtendedLogger
    {
        private const string ExtraDataPropertyName = "ExtraData";
        private const string ScopePropertyName = "Scope";

        private readonly string _name;
        private Target _target;

        public ExtendedLogger(string name)
        {
            _name = name;
        }

        public void Debug(string message, object extraData = null)
        {
            Write(LogEventLevel.Debug, message, null, extraData);
        }

        public void Info(string message, object extraData = null)
        {
            Write(LogEventLevel.Information, message, null, extraData);
        }

        public void Warning(string message, object extraData = null)
        {
            Write(LogEventLevel.Warning, message, null, extraData);
        }

        public void Warning(string message, Exception exception, object extraData = null)
        {
            Write(LogEventLevel.Warning, message, exception, extraData);
        }

        public void Error(string message, object extraData = null)
        {
            Write(LogEventLevel.Error, message, null, extraData);
        }

        public void Error(string message, Exception exception, object extraData = null)
        {
            Write(LogEventLevel.Error, message, exception, extraData);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (logLevel == LogLevel.None)
            {
                return;
            }

            Write(ToSerilogLevel(logLevel), formatter != null ? formatter(state, exception) : state?.ToString(), exception, null);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel != LogLevel.None && GetSerilogLogger().IsEnabled(ToSerilogLevel(logLevel));
        }

        /// <summary>
        /// Name/value states become properties of the events logged inside the scope; any other
        /// state is added as the text property "Scope".
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) where TState : notnull
        {
            if (state is IEnumerable<KeyValuePair<string, object>> pairs)
            {
                return LogContextProperties.Push(pairs);
            }

            return LogContextProperties.Push("$" + ScopePropertyName, state);
        }

        private void Write(LogEventLevel level, string message, Exception exception, object extraData)
        {
            var logger = GetSerilogLogger();
            if (!logger.IsEnabled(level))
            {
                return;
            }

            // Callers hand exceptions in as extra data too (Info("...", e)); they are written as
            // the event's exception rather than taken apart property by property.
            if (exception == null && extraData is Exception extraException)
            {
                exception = extraException;
                extraData = null;
            }

            var properties = new List<LogEventProperty>();
            if (extraData != null && logger.BindProperty(ExtraDataPropertyName, extraData, destructureObjects: true, out var property))
            {
                properties.Add(property);
            }

            logger.Write(CreateEvent(level, message, exception, properties));
        }

        /// <summary>
        /// The message is kept as plain text: braces in it are not read as template holes.
        /// </summary>
        private static LogEvent CreateEvent(LogEventLevel level, string message, Exception exception, IEnumerable<LogEventProperty> properties)
        {
            var text = message ?? string.Empty;
            var template = new MessageTemplate(text, new MessageTemplateToken[] { new TextToken(text) });

            return new LogEvent(DateTimeOffset.Now, level, exception, template, properties);
        }

        private Serilog.ILogger GetSerilogLogger()
        {
            var factory = LogManager.CurrentFactory;
            if (factory == null)
            {
                return Serilog.Core.Logger.None;
            }

            var target = _target;
            if (target == null || !ReferenceEquals(target.Factory, factory))
            {
                target = new Target(factory, factory.CreateSerilogLogger(_name));
                _target = target;
            }

            return target.Logger;
        }

        private static LogEventLevel ToSerilogLevel(LogLevel logLevel)
        {
            return logLevel switch
            {
                LogLevel.Trace => LogEventLevel.Verbose,
                LogLevel.Debug => LogEventLevel.Debug,
                LogLevel.Information => LogEventLevel.Information,
                LogLevel.Warning => LogEventLevel.Warning,
                LogLevel.Error => LogEventLevel.Error,
                _ => LogEventLevel.Fatal
            };
        }

        /// <summary>
        /// The Serilog logger made for one factory; replaced as a whole so that threads never see
        /// a logger paired with another factory.
        /// </summary>
        private sealed class Target
        {
            public Target(ExtendedLoggerFactory factory, Serilog.ILogger logger)
            {
                Factory = factory;
                Logger = logger;
            }

            public ExtendedLoggerFactory Factory { get; }

            public Serilog.ILogger Logger { get; }
        }
    }
}
