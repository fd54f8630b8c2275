using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Extensions for tasks and asynchronous actions
    /// </summary>
    [PublicAPI]
    public static class TaskExtensions
    {
        /// <summary>
        /// Blocks until the task ends. A failure is rethrown as the original exception, not wrapped in an
        /// <see cref="AggregateException"/>.
        /// </summary>
        /// <param name="task">The task to wait for</param>
        public static void Await([NotNull] this Task task)
        {
            Ensure.NotNull(nameof(task), task);

            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Creates a task that ends when all the tasks have ended.
        /// </summary>
        /// <param name="tasks">The tasks to wait for</param>
        [NotNull]
        public static Task WhenAllAsync([NotNull, InstantHandle] this IEnumerable<Task> tasks)
        {
            Ensure.NotNull(nameof(tasks), tasks);

            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Creates a task that ends when all the tasks have ended, with their results in the order of the tasks.
        /// </summary>
        /// <param name="tasks">The tasks to wait for</param>
        [NotNull]
        public static Task<T[]> WhenAllAsync<T>([NotNull, InstantHandle] this IEnumerable<Task<T>> tasks)
        {
            Ensure.NotNull(nameof(tasks), tasks);

            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Runs the asynchronous action for each item, one at a time and in order: each item waits for the action
        /// on the previous one to end. The first failure stops the loop and is rethrown.
        /// </summary>
        /// <param name="source">The items</param>
        /// <param name="action">The action to run for each item</param>
        [NotNull]
        public static async Task ForEachAsync<T>([NotNull, InstantHandle] this IEnumerable<T> source, [NotNull] Func<T, Task> action)
        {
            Ensure.NotNull(nameof(source), source);
            Ensure.NotNull(nameof(action), action);

            foreach (var item in source)
            {
                await action(item);
            }
        }

        /// <summary>
        /// Starts the asynchronous action on the thread pool, so the caller does not wait for its synchronous part.
        /// </summary>
        /// <param name="action">The action to run</param>
        /// <returns>The task of the action</returns>
        [NotNull]
        public static Task Run([NotNull] this Func<Task> action)
        {
            Ensure.NotNull(nameof(action), action);

            return Task.Run(action);
        }

        /// <summary>
        /// Starts a loop on the thread pool that runs the action, waits <paramref name="interval"/> after it ends,
        /// and runs it again, until <paramref name="cancellationToken"/> is cancelled.
        /// </summary>
        /// <param name="action">The action to run</param>
        /// <param name="interval">The pause between the end of one run and the start of the next</param>
        /// <param name="cancellationToken">Ends the loop; the returned task then completes without an error</param>
        /// <returns>
        /// The task of the loop. It completes when the loop is cancelled, and fails with the exception of the
        /// first run of the action that fails.
        /// </returns>
        [NotNull]
        public static Task RunPeriodic([NotNull] this Func<Task> action, TimeSpan interval, CancellationToken cancellationToken)
        {
            Ensure.NotNull(nameof(action), action);

            return Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await action();
                        await Task.Delay(interval, cancellationToken);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Cancellation is the normal way out of the loop, whether it arrives during
                        // the pause or inside the action.
                        return;
                    }
                }
            });
        }

        /// <summary>
        /// Runs the action, and again every <paramref name="interval"/>, until <paramref name="isFinished"/> accepts
        /// its result or it has run <paramref name="maxAttemptsCount"/> times.
        /// </summary>
        /// <param name="action">The action to run</param>
        /// <param name="interval">The pause between the end of one run and the start of the next</param>
        /// <param name="cancellationToken">Cancels the waiting; an <see cref="OperationCanceledException"/> is thrown</param>
        /// <param name="isFinished">Tells whether a result is final; if null, only the attempt limit ends the runs</param>
        /// <param name="maxAttemptsCount">The most runs of the action; values below 1 count as 1</param>
        /// <returns>The first result accepted by <paramref name="isFinished"/>, or the last result when the attempts run out</returns>
        public static async Task<T> RunPeriodicUntilAsync<T>(
            [NotNull] this Func<Task<T>> action,
            TimeSpan interval,
            CancellationToken cancellationToken = default,
            [CanBeNull] Func<T, bool> isFinished = null,
            int maxAttemptsCount = int.MaxValue)
        {
            Ensure.NotNull(nameof(action), action);

            var attempt = 0;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var result = await action();
                attempt++;

                // The first run happens at once; the pause comes only between runs, so N attempts
                // wait N-1 intervals.
                if ((isFinished != null && isFinished(result)) || attempt >= maxAttemptsCount)
                {
                    return result;
                }

                await Task.Delay(interval, cancellationToken);
            }
        }
    }
}
