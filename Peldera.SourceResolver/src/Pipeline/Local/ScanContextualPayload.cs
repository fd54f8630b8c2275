/*
 * Carries a value through the scan pipeline together with its scan context, an optional
 * ScanPipelineException and an ignored flag. Each Process or ProcessAsync step returns a new
 * payload in the same context. By default, faulted or ignored payloads skip the processor and pass
 * their state on. An exception that a processor returns or throws becomes a faulted payload
 * instead of escaping. HandleValue and HandleError act at the end of a chain on success or
 * failure, and ScanContextualPayloadFactory builds the first payload.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Peldera.SourceResolver.Pipeline.Common;
using Microsoft.Extensions.Logging;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public sealed class ScanContextualPayload<T, TContext> : IContextualPayload<T, TContext>, IContextualPayloadFactory<TContext>
        where TContext : IScanContext
    {
        private readonly ILogger _logger;

        public TContext Context { get; }
        public OptionalValue<T, ScanPipelineException> Current { get; }

        public bool IsIgnored => Current.IsIgnored;

        /// <summary>
        /// Internal, so code outside the assembly gets payloads from ScanContextualPayloadFactory
        /// or from Create on an existing payload.
        /// </summary>
        internal ScanContextualPayload(
            TContext context, 
            T value, 
            ScanPipelineException? exception,
            bool isIgnored,
            ILogger logger)
        {
            _logger = logger;
            Context = context;
            Current = new(value, exception, isIgnored);
            
            LogDebug($"New payload created; value={value}, exception={exception}, isIgnored={isIgnored}");
        }

        /// <summary>
        /// The synchronous processor is wrapped in a completed task, and its exceptions are caught
        /// inside ProcessAsync. Result therefore returns an already finished value and does not
        /// throw.
        /// </summary>
        public IContextualPayload<TOut, TContext> Process<TOut>(
            ContextualPayloadProcessor<T, TContext, TOut> processor, 
            ProcessOptions processOptions = ProcessOptions.Successful)
        {
            return ProcessAsync(
                (value, context) => 
                    Task.FromResult(processor.Invoke(value, context)),
                processOptions
            ).Result;
        }
        
        public async Task<IContextualPayload<TOut, TContext>> ProcessAsync<TOut>(
            AsyncContextualPayloadProcessor<T, TContext, TOut> processor, 
            ProcessOptions processOptions = ProcessOptions.Successful)
        {
            // Unless WithFaulty is set, a faulted payload skips the processor, and its exception
            // moves to the new output type with a default value. This check comes first, so a
            // payload that is both faulted and ignored takes this branch.
            if (Current.Exception != null && 
                !processOptions.HasFlag(ProcessOptions.WithFaulty))
            {
                LogDebug($"Propagating the exception {Current.Exception} for: input type {typeof(T)}, output type {typeof(TOut)}");
                
                return new ScanContextualPayload<TOut, TContext>(
                    Context,
                    default!,
                    Current.TypedException,
                    Current.IsIgnored,
                    _logger);
            }
            
            // Unless WithIgnored is set, an ignored payload is passed on as ignored. It still
            // carries an exception when WithFaulty let a faulted payload get this far.
            if (Current.IsIgnored && !processOptions.HasFlag(ProcessOptions.WithIgnored))
            {
                LogDebug($"Propagating the ignored payload for: input type {typeof(T)}, output type {typeof(TOut)}");
                
                return new ScanContextualPayload<TOut, TContext>(
                    Context,
                    default!,
                    Current.TypedException,
                    Current.IsIgnored,
                    _logger);
            }
            
            try
            {
                // An exception returned by the processor is wrapped with the current input value,
                // unless it already is a ScanPipelineException. The returned ignored flag is kept.
                var (value, exception, isIgnored) =
                    await processor.Invoke(Current.Value, Context);
                
                LogDebug($"Mapped the input type {typeof(T)} to output type {typeof(TOut)} with processOptions={processOptions}; result is: value={value}, exception={exception}, isIgnored={isIgnored}");

                return new ScanContextualPayload<TOut, TContext>(
                    Context,
                    value!,
                    ToScanPipelineException(exception, Current.Value),
                    isIgnored,
                    _logger);
            }
            catch (Exception e)
            {
                // A thrown exception becomes a faulted, non-ignored payload, so failures flow down
                // the chain as data rather than as exceptions.
                LogError($"Mapping the input type {typeof(T)} to output type {typeof(TOut)} with processOptions={processOptions} failed; exception={e}", e);
                
                return new ScanContextualPayload<TOut, TContext>(
                    Context,
                    default!,
                    ToScanPipelineException(e, Current.Value),
                    false,
                    _logger);
            }
        }

        public bool HandleValue(ContextualPayloadValueHandler<T, TContext> handler)
        {
            // Runs the handler only for a successful, non-ignored payload and reports whether it
            // ran.
            if (Current.Exception != null || Current.IsIgnored)
            {
                LogDebug($"Skipping; Exception={Current.Exception}, IsIgnored={Current.IsIgnored}");
                
                return false;
            }

            handler(Current.Value!, Context);
            
            LogDebug($"Handled the value; Value={Current.Value}, Context={Context}");
            
            return true;
        }

        public bool HandleError(ContextualPayloadErrorHandler<TContext> errorHandler)
        {
            // Runs only for a faulted payload that is not ignored, so an ignored faulted payload
            // reaches neither this handler nor HandleValue.
            if (Current.Exception == null || Current.IsIgnored)
            {
                LogDebug($"Skipping; Value={Current.Value}, IsIgnored={Current.IsIgnored}");
                
                return false;
            }

            errorHandler(Current.TypedException, Context);
            
            LogDebug($"Handled the exception; Exception={Current.Exception}, Context={Context}");
            
            return true;
        }
        
        /// <summary>
        /// Starts a fresh payload in the same context with the same logger, with no exception and
        /// not ignored, whatever this payload's state.
        /// </summary>
        public IContextualPayload<TOut, TContext> Create<TOut>(TOut value) =>
            new ScanContextualPayload<TOut, TContext>(Context, value, null, false, _logger);
        
        /// <summary>
        /// Example: null gives null. A ScanPipelineException is returned as is and keeps the input
        /// it first recorded, while an IOException is wrapped with the given input.
        /// </summary>
        internal static ScanPipelineException? ToScanPipelineException(Exception? e, object? input) =>
            e == null ? null : e as ScanPipelineException ?? new ScanPipelineException(input, e);
        
        
        /// <summary>
        /// Prefixes each message with the runtime generic type and the name of the calling member.
        /// </summary>
        private void LogDebug(string message, [CallerMemberName] string? methodName = null) =>
            _logger.LogDebug($"{GetType()}.{methodName} :: {message}");
        
        private void LogError(string? message, Exception? e, [CallerMemberName] string? methodName = null) =>
            _logger.LogError($"{GetType()}.{methodName} :: {message ?? e?.Message}");
    }

    /// <summary>
    /// Builds the first payload of a chain. Payloads derived from it through Process or Create pass
    /// this logger on.
    /// </summary>
    public sealed class ScanContextualPayloadFactory : IScanContextualPayloadFactory
    {
        private readonly ILogger _logger;
        public ScanContextualPayloadFactory(ILogger logger) => _logger = logger;

        public IContextualPayload<T, TContext> Create<T, TContext>(TContext context, T value) where TContext : IScanContext => new ScanContextualPayload<T, TContext>(context, value, null, false, _logger);
        /// <summary>
        /// There is no input value yet, so an exception taken from the optional value is wrapped
        /// with default(T) as its input.
        /// </summary>
        public IContextualPayload<T, TContext> CreateFromOptional<T, TContext>(TContext context, OptionalValue<T> optionalValue) 
            where TContext : IScanContext => new ScanContextualPayload<T, TContext>(context, optionalValue.Value, ScanContextualPayload<T, TContext>.ToScanPipelineException(optionalValue.Exception, default(T)), optionalValue.IsIgnored, _logger);
    }
}
