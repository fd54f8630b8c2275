using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Apm.Extensions
{
    /// <summary>
    /// Times a piece of asynchronous work as a named span and logs it at debug level with its
    /// duration and outcome.
    /// </summary>
    public static class ExtendedLoggerSpanExtensions
    {
        private const string DefaultSpanType = "Default";

        /// <summary>
        /// Runs <paramref name="func"/> and logs the span once its task ends; a failure is logged
        /// with the span and then thrown on to the caller.
        /// </summary>
        public static async Task CaptureSpan(this IExtendedLogger logger, string name, Func<Task> func, string type = null)
        {
            Ensure.NotNull(nameof(logger), logger);
            Ensure.NotNull(nameof(func), func);

            var stopwatch = Stopwatch.StartNew();
            try
            {
                await func();
            }
            catch (Exception exception)
            {
                LogSpan(logger, name, type, stopwatch, exception);
                throw;
            }

            LogSpan(logger, name, type, stopwatch, null);
        }

        /// <summary>
        /// Runs <paramref name="func"/>, logs the span once its task ends and returns the task's
        /// result; a failure is logged with the span and then thrown on to the caller.
        /// </summary>
        public static async Task<T> CaptureSpan<T>(this IExtendedLogger logger, string name, Func<Task<T>> func, string type = null)
        {
            Ensure.NotNull(nameof(logger), logger);
            Ensure.NotNull(nameof(func), func);

            var stopwatch = Stopwatch.StartNew();
            T result;
            try
            {
                result = await func();
            }
            catch (Exception exception)
            {
                LogSpan(logger, name, type, stopwatch, exception);
                throw;
            }

            LogSpan(logger, name, type, stopwatch, null);

            return result;
        }

        private static void LogSpan(IExtendedLogger logger, string name, string type, Stopwatch stopwatch, Exception exception)
        {
            stopwatch.Stop();
            var spanType = type ?? DefaultSpanType;
            var durationMs = stopwatch.Elapsed.TotalMilliseconds;
            var outcome = exception == null ? "Success" : "Failure";

            logger.Debug(
                $"Span {name} ({spanType}) ended: {outcome} after {durationMs:0.###} ms",
                new
                {
                    Span = name,
                    SpanType = spanType,
                    DurationMs = durationMs,
                    Outcome = outcome,
                    Error = exception == null ? null : exception.GetType().FullName + ": " + exception.Message
                });
        }
    }
}
