using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Logger
{
    /// <summary>
    /// Hands out named loggers. Loggers can be taken at any time (static fields included); they
    /// write through the factory given to <see cref="Initialize"/> and write nothing before it.
    /// </summary>
    public static class LogManager
    {
        private const string UnknownLoggerName = "Unknown";

        private static readonly ConcurrentDictionary<string, ExtendedLogger> Loggers = new ConcurrentDictionary<string, ExtendedLogger>();
        private static ExtendedLoggerFactory _factory;

        internal static ExtendedLoggerFactory CurrentFactory => Volatile.Read(ref _factory);

        /// <summary>
        /// Makes every logger write through <paramref name="factory"/>; a factory set earlier is
        /// disposed.
        /// </summary>
        public static void Initialize(ExtendedLoggerFactory factory)
        {
            Ensure.NotNull(nameof(factory), factory);

            var previous = Interlocked.Exchange(ref _factory, factory);
            if (previous != null && !ReferenceEquals(previous, factory))
            {
                previous.Dispose();
            }
        }

        /// <summary>
        /// A logger named after the class whose code calls this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IExtendedLogger GetCurrentClassLogger()
        {
            var callerType = new StackFrame(1, false).GetMethod()?.DeclaringType;

            return GetLogger(callerType == null ? UnknownLoggerName : LoggerNames.For(callerType));
        }

        public static IExtendedLogger GetLogger(Type type)
        {
            Ensure.NotNull(nameof(type), type);

            return GetLogger(LoggerNames.For(type));
        }

        internal static IExtendedLogger GetLogger(string name)
        {
            return Loggers.GetOrAdd(name, loggerName => new ExtendedLogger(loggerName));
        }
    }
}
