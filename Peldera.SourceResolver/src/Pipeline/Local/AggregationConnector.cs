/*
 * Groups payloads that share a scan ID and emits them to subscribers as one collection once enough
 * have arrived. The count needed comes from the provider for each payload's context. SendAsync
 * adds each non-ignored payload to a per-scan immutable list held in a concurrent dictionary. The
 * call that brings the list to that count removes the entry and pushes the batch through a
 * subject. Subscribe attaches an async handler that runs for every emitted batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public sealed class AggregationConnector<T, TContext> : IInputPort<ICollection<OptionalValue<T>>, TContext>,
        IOutputPort<T, TContext>
        where TContext : IScanContext
    {
        private readonly Func<TContext, int> _getAggregationCount;
        private readonly ISubject<IContextualPayload<ICollection<OptionalValue<T>>, TContext>> _subject =
            new Subject<IContextualPayload<ICollection<OptionalValue<T>>, TContext>>();

        private readonly ConcurrentDictionary<Guid, ImmutableList<IContextualPayload<T, TContext>>> _aggregatedData =
            new ConcurrentDictionary<Guid, ImmutableList<IContextualPayload<T, TContext>>>();

        public AggregationConnector(Func<TContext, int> aggregationCountProvider,
            IEnumerable<IPipelineStep<ICollection<OptionalValue<T>>, TContext>> relatedSteps)
        {
            _getAggregationCount = aggregationCountProvider;
            this.InitRelatedSteps(relatedSteps);
        }

        public IDisposable Subscribe(
            Func<IContextualPayload<ICollection<OptionalValue<T>>, TContext>, Task> inputHandler) =>
            _subject
                .SelectMany(async aggregation =>
                {
                    await inputHandler(aggregation);

                    return Unit.Default;
                })
                .Subscribe();

        public Task SendAsync(IContextualPayload<T, TContext> payload)
        {
            if (payload.IsIgnored)
            {
                return Task.CompletedTask;
            }

            // Because the lists are immutable, AddOrUpdate returns the snapshot this call
            // produced. With a count of 3, successive calls for one scan see 1, 2 and then 3
            // items, and only the third call emits.
            var dataSet = _aggregatedData.AddOrUpdate(payload.Context.ScanId,
                _ => ImmutableList.Create(payload), (_, list) => list.Add(payload));
            if (dataSet.Count == _getAggregationCount(payload.Context))
            {
                // Another thread may add to the entry after this snapshot was taken. Keeping the
                // removed list when it is longer keeps those late payloads in the batch. Removing
                // the entry lets a later payload for the same scan start a new list.
                if (_aggregatedData.TryRemove(payload.Context.ScanId, out var lateAddedData) &&
                    lateAddedData.Count > dataSet.Count)
                {
                    dataSet = lateAddedData;
                }

                // Each payload becomes an OptionalValue that carries its value or its exception.
                _subject.OnNext(dataSet.Aggregate(
                    (list, payloadValue, exception) => list.Add(new OptionalValue<T>(payloadValue, exception, false)),
                    ImmutableList<OptionalValue<T>>.Empty));
            }

            return Task.CompletedTask;
        }
    }
}
