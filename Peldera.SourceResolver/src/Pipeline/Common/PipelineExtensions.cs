using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Pipeline.Common
{
    public static class PipelineExtensions
    {
        public static void InitRelatedSteps<T, TContext>(
            this IInputPort<T, TContext> @this, 
            IEnumerable<IPipelineStep<T, TContext>> relatedSteps) 
            where TContext : IScanContext
        {
            foreach (var relatedStep in relatedSteps)
            {
                // Runs each Init on the thread pool and blocks until it ends, so steps are set up
                // one after another and any exception from Init rethrows here.
                Task.Run(() => relatedStep.Init(@this)).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Folds every non-ignored payload into one value; ignored payloads are skipped and do not
        /// reach the aggregator.
        /// </summary>
        public static IContextualPayload<TOut, TContext> Aggregate<T, TContext, TOut>(
            this IEnumerable<IContextualPayload<T, TContext>> @this,
            Func<TOut, T, Exception, TOut> aggregator, TOut seed = default)
            where TContext : IScanContext
        {
            var newValue = seed;

            foreach (var payload in @this)
            {
                if (!payload.IsIgnored)
                {
                    // Reset on each pass so a payload with only a value or only an error does not
                    // carry over the other part from the previous payload.
                    T currentValue = default;
                    Exception currentException = null;

                    payload.HandleValue((value, _) =>
                        {
                            currentValue = value;
                        });

                    payload.HandleError((e, _) => {
                        currentException = e;
                    });

                    // The aggregator gets default for the value when the payload is faulty, and
                    // null for the exception when it succeeded.
                    newValue = aggregator.Invoke(newValue, currentValue, currentException);
                }
            }

            // The result takes the context of the first payload, so an empty sequence throws
            // InvalidOperationException here.
            return @this.First().Create(newValue);
        }

        public static Task<IDisposable> SubscribeAsync<T, TContext>(this IInputPort<T, TContext> inputPort,
            Func<IContextualPayload<T, TContext>, Task> inputHandler, Action<IDisposable> storeSubscription = default)
            where TContext : IScanContext
        {
            var subscription = inputPort.Subscribe(inputHandler);

            //just store on some object that survives closure being disposed 
            //the subscription for future disposal, e.g. context object
            storeSubscription?.Invoke(subscription);

            //return subscription so pipeline clients can still choose to dispose it if needed 
            return Task.FromResult(subscription);
        }

        /// <summary>
        /// Handles the payload value if <see cref="IContextualPayload{T,TContext}.IsIgnored"/> is false, otherwise just
        /// propagates the is-ignored payload.
        /// </summary>
        public static async Task<bool> HandleValueAsync<T, TContext>(
            this IContextualPayload<T, TContext> payload,
            Func<T, TContext, Task> handler)
            where TContext : IScanContext
        {
            // Uses the default Successful option, so the handler runs only for a valid,
            // non-ignored payload.
            var rv = await payload.ProcessAsync<bool>(async (value, context) =>
            {
                await handler(value, context);

                return true.AsOptional();
            });

            var result = false;

            // Result stays false when the handler was skipped; the bool reports whether it ran.
            rv.HandleValue((value, _) => result = value);

            return result;
        }

        /// <summary>
        /// Handles the payload error if <see cref="IContextualPayload{T,TContext}.IsIgnored"/> is false, otherwise just
        /// <b><i>does NOT</i></b> propagates the is-ignored payload.
        /// </summary>
        public static async Task<bool> HandleErrorAsync<T, TContext>(
            this IContextualPayload<T, TContext> payload,
            Func<Exception, TContext, Task> handler)
            where TContext : IScanContext
        {
            // WithFaulty lets faulty payloads reach the processor so the error can be read inside
            // it.
            var rv = await payload.ProcessAsync<bool>(async (value, context) =>
            {
                Exception exception = null;
                // Reads the error from the outer payload.
                if (payload.HandleError((e, _) => exception = e))
                {
                    await handler(exception, context);

                    return true.AsOptional();
                }

                return false.AsOptional();
            }, ProcessOptions.WithFaulty);

            var result = false;

            rv.HandleValue((value, _) => result = value);

            return result;
        }

        /// <summary>
        /// Propagates the payload error downstream when such error exists, otherwise does not propagate.
        /// </summary>
        public static async Task<bool> PropagateErrorAsync<T, TOutput, TContext>(this IContextualPayload<T, TContext> payload,
            IOutputPort<TOutput, TContext> outputPort)
            where TContext : IScanContext
        {
            Exception exception = default;
            // True only when the payload carries an error.
            var rv = payload.HandleError((e, _) => exception = e);

            if (rv)
            {
                // just push ctx downstream along with the new exception payload
                // notice we keep the ignore value from the origination payload
                await outputPort.SendAsync(payload.Process<TOutput>((_, _) => new OptionalValue<TOutput>(default, exception, payload.IsIgnored)));
            }

            return rv;
        }
    }
}
