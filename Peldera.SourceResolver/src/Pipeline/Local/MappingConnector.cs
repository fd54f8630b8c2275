/*
 * Connects a sender of one value type to a handler of another. Each sent payload is pushed through
 * a subject, and every subscription maps its value with the given function before awaiting the
 * handler. Each Subscribe call builds its own pipeline, so the mapper runs once per subscriber per
 * payload.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public sealed class MappingConnector<TIn, TOut, TContext> : IOutputPort<TIn, TContext>, IInputPort<TOut, TContext>
        where TContext : IScanContext
    {
        private readonly ISubject<IContextualPayload<TIn, TContext>> _subject;
        private readonly Func<TIn, TOut> _mapper;

        public MappingConnector(Func<TIn, TOut> mapper)
        {
            _subject = new Subject<IContextualPayload<TIn, TContext>>();
            _mapper = mapper;
        }

        public Task SendAsync(IContextualPayload<TIn, TContext> payload)
        {
            // A plain Subject keeps nothing, so payloads sent before any Subscribe call are lost.
            _subject.OnNext(payload);
            return Task.CompletedTask;
        }

        public IDisposable Subscribe(Func<IContextualPayload<TOut, TContext>, Task> inputHandler)
        {
            return _subject
                .SelectMany(async payload =>
                {
                    // Mapping goes through Process, so a ScanContextualPayload that is faulted or
                    // ignored skips the mapper, and a mapper that throws yields a faulted payload
                    // instead of breaking the stream.
                    var processedPayload = payload.Process(
                        (value, context) => _mapper(value).AsOptional());
                    
                    await inputHandler(processedPayload);
                    return Unit.Default;
                })
                .Subscribe();
        }
    }
}
