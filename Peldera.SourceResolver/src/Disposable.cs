/*
 * Wraps an action so that it runs at most once, on the first Dispose, and logs any exception
 * instead of throwing it.
 */
using Peldera.Logging.Abstractions.Interfaces;
using System;
using System.Threading;
using Peldera.SourceResolver.Exceptions;

namespace Peldera.SourceResolver
{
    public sealed class Disposable : IDisposable
    {
        /// <summary>
        /// The no-op action cannot throw, so the null logger is never reached.
        /// </summary>
        public static readonly IDisposable Empty = new Disposable(() => { }, null);

        private int _isDisposedWhenNotZero;
        private readonly Action _disposeOperation;
        private readonly IExtendedLogger _logger;

        public Disposable(Action disposeOperation, IExtendedLogger logger)
        {
            _disposeOperation = disposeOperation;
            _logger = logger;
        }

        public void Dispose()
        {
            // Atomically switches 0→1, so only the first of any repeated or concurrent calls runs
            // the action.
            if (Interlocked.CompareExchange(ref _isDisposedWhenNotZero, 1, 0) != 0)
            {
                return;
            }

            try
            {
                _disposeOperation();
            }
            catch (Exception e)
            {
                // The flag is already 1 at this point, so a failed action is logged and never
                // retried.
                _logger.Error("Could not perform the specified dispose operation due to an error", e);
            }
        }
    }
}
