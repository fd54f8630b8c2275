/*
 * Fans out each incoming payload into one payload per element of the mapper's result and replays
 * them to subscribers. A faulted input yields a single faulted output payload. An ignored input or
 * an empty result yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public sealed class WorkDistributionConnector<TInput, TOutput, TContext> : IOutputPort<TInput, TContext>, IInputPort<TOutput, TContext>
        where TContext : IScanContext
    {
        private readonly Func<TInput, IEnumerable<TOutput>> _mapper;
        private readonly ISubject<IContextualPayload<TOutput, TContext>> _subject;

        public WorkDistributionConnector(
            Func<TInput, IEnumerable<TOutput>> mapper,
            IEnumerable<IPipelineStep<TOutput, TContext>> relatedSteps)
        {
            // A ReplaySubject keeps every payload sent, so a subscriber added later still receives
            // all earlier outputs. Its buffer is not trimmed.
            _subject = new ReplaySubject<IContextualPayload<TOutput, TContext>>();
            _mapper = mapper;
            
            this.InitRelatedSteps(relatedSteps);
        }

        public IDisposable Subscribe(Func<IContextualPayload<TOutput, TContext>, Task> inputHandler)
        {
            return _subject
                .SelectMany(async parameters =>
                {
                    await inputHandler(parameters);
                    return Unit.Default;
                })
                .Subscribe();
        }

        public Task SendAsync(IContextualPayload<TInput, TContext> payload)
        {
            // Process skips the mapper for a faulted or ignored ScanContextualPayload and turns an
            // exception thrown by the mapper into a faulted result.
            var payloadResult = payload.Process(
                (value, _) => _mapper(value).AsOptional());
            
            var handled = payloadResult.HandleValue((outputs, _) =>
            {
                // Each element gets a fresh payload from Create: a result of three items emits
                // three clean payloads in the input's context. A lazy sequence is enumerated here,
                // outside Process.
                foreach (var output in outputs)
                {
                    _subject.OnNext(payload.Create(output));
                }
            });

            if (!handled)
            {
                // Reached for a faulted or ignored result. HandleError skips ignored ones, so they
                // are dropped here.
                payloadResult.HandleError((error, context) =>
                {
                    // Throwing the stored error inside Process yields a faulted payload of the
                    // output type. Because the error is already a ScanPipelineException, it is
                    // kept unchanged.
                    _subject.OnNext(
                        payload.Create(default(TOutput)!)
                            .Process<TOutput>((_, __) =>
                            {
                                throw error;
                            })
                    );
                });
            }
            
            return Task.CompletedTask;
        }
    }
}
