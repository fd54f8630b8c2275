/*
 * Forwards payloads unchanged from SendAsync to subscribers over a plain Rx subject, and hands
 * itself and the related steps to InitRelatedSteps on construction. Payloads sent while nobody is
 * subscribed are lost.
 */
using System;
using Peldera.SourceResolver.Pipeline.Common;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public sealed class PassThroughConnector<T, TContext> : IConnector<T, TContext>
        where TContext : IScanContext
    {
        private readonly ISubject<IContextualPayload<T, TContext>> _subject;

        public PassThroughConnector(IEnumerable<IPipelineStep<T, TContext>> relatedSteps)
        {
            _subject = new Subject<IContextualPayload<T, TContext>>();
            
            this.InitRelatedSteps(relatedSteps);
        }
        
        /// <summary>
        /// SelectMany starts each handler as its payload arrives without awaiting earlier ones, so
        /// handlers may overlap and finish out of order. Disposing the returned object ends the
        /// subscription.
        /// </summary>
        public IDisposable Subscribe(Func<IContextualPayload<T, TContext>, Task> inputHandler) => _subject
            .SelectMany(async parameters =>
            {
                await inputHandler(parameters);
                return Unit.Default;
            }).Subscribe();

        public Task SendAsync(IContextualPayload<T, TContext> payload)
        {
            _subject.OnNext(payload);
            return Task.CompletedTask;
        }
    }
}
