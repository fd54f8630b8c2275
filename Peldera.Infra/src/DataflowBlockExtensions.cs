using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Extensions for dataflow blocks
    /// </summary>
    [PublicAPI]
    public static class DataflowBlockExtensions
    {
        /// <summary>
        /// Tells the block to accept no more items and waits until it has processed the ones it holds.
        /// </summary>
        /// <param name="block">The block to complete</param>
        /// <returns>A task that ends when the block completes; it fails if the block faulted</returns>
        [NotNull]
        public static async Task CompleteAndWaitAsync([NotNull] this IDataflowBlock block)
        {
            Ensure.NotNull(nameof(block), block);

            block.Complete();
            await block.Completion;
        }
    }
}
