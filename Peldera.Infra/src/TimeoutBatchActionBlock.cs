using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// A data structure that processes items in batches, but when a set amount of time have appeared since an item have been received, 
    /// the batch would be handled at that point, according to a specific use case, this would prove beneficial.
    /// The object exposes only a <see cref="SendAsync"/> method to await on each added item if you need to handle
    /// some synchronization requirement
    /// </summary>
    /// <typeparam name="T">The type of the objects in the batch</typeparam>
    public sealed class TimeoutBatchActionBlock<T> : IDisposable
    {
        private readonly Timer _triggerBatchTimer;
        private readonly TransformBlock<T, T> _resetTimerBlock;
        private readonly BatchBlock<T> _batchBlock;
        private readonly ActionBlock<T[]> _actionBlock;
        private readonly CancellationToken _cancellationToken;

        /// <summary>Initializes a new instance of the <see cref="TimeoutBatchActionBlock{T}" /> class with the specified batch size and timeout.</summary>
        /// <param name="degreeOfParallelism">The max degree of parallelism resulting in multiple concurrent actions being performed</param>
        /// <param name="batchSize">The number of items to group into a batch.</param>
        /// <param name="timeout">The timeout after which a time trigger will be sent</param>
        /// <param name="action">The action delegate to invoke every time a batch is formed.</param>
        /// <param name="cancellationToken">A cancellation token to observe while waiting to receive an item or to use for all underlying actions</param>
        /// <exception cref="System.ArgumentOutOfRangeException"></exception>
        public TimeoutBatchActionBlock(int degreeOfParallelism, int batchSize, TimeSpan timeout, Action<T[]> action, CancellationToken cancellationToken = default)
        {
            _cancellationToken = cancellationToken;

            _batchBlock = new BatchBlock<T>(batchSize, new GroupingDataflowBlockOptions { CancellationToken = cancellationToken});
            _actionBlock = new ActionBlock<T[]>(action, new ExecutionDataflowBlockOptions {CancellationToken = cancellationToken, MaxDegreeOfParallelism = degreeOfParallelism});
            // When the timer fires, the batch is flushed even if it holds fewer than batchSize
            // items.
            _triggerBatchTimer = new Timer(_ => _batchBlock.TriggerBatch());
            _resetTimerBlock =
                new TransformBlock<T, T>(a =>
                {
                    // Every item restarts a one-shot countdown, so the timeout counts from the
                    // newest item: at 5 s, items arriving every 3 s flush only when the batch
                    // fills.
                    _triggerBatchTimer.Change(timeout, Timeout.InfiniteTimeSpan);
                    return a;
                });

            // PropagateCompletion passes Complete down the chain, so completing the first block
            // finally drains the action block.
            _resetTimerBlock.LinkTo(_batchBlock, new DataflowLinkOptions { PropagateCompletion = true });
            _batchBlock.LinkTo(_actionBlock, new DataflowLinkOptions { PropagateCompletion = true });
        }

        /// <summary>
        /// Sends an item for the internal batching process. An Item would either trigger a batch after the required batch size is reached
        /// or wait until the amount of time configured have elapsed, then trigger a batch. an Item that is being sent while the batch is processing
        /// would be sent to the next batch buffer.
        /// </summary>
        /// <param name="item">The item to send</param>
        public async Task SendAsync(T item)
        {
            // Goes through the transform block so every item resets the timer before it reaches
            // the batch block.
            await DataflowBlock.SendAsync(_resetTimerBlock, item, _cancellationToken);
        }

        /// <summary>
        /// Completes all blocks that are in the pipeline along with the last batch and waits for any processing to be finished.
        /// </summary>
        [PublicAPI]
        public async Task CompleteAndWait()
        {
            // Only the head block is completed; when the batch block completes it emits the
            // remaining items as a final, smaller batch.
            _resetTimerBlock?.Complete();

            if (_resetTimerBlock?.Completion != null)
            {
                await _resetTimerBlock?.Completion;
            }

            if (_batchBlock?.Completion != null)
            {
                await _batchBlock?.Completion;
            }

            if (_actionBlock?.Completion != null)
            {
                await _actionBlock?.Completion;
            }
        }

        /// <summary>
        /// Blocks until every pending batch has been processed.
        /// </summary>
        public void Dispose()
        {
            // ReSharper disable once ExceptionNotDocumentedOptional
            // ReSharper disable once ExceptionNotThrown
            CompleteAndWait().Await();
            // The timer is disposed only after the pipeline drains; before that it could still
            // fire TriggerBatch.
            _triggerBatchTimer?.Dispose();
        }
    }
}
