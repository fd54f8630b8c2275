using System.Threading;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    public abstract partial class Module
    {
        /// <summary>
        /// 1 once <see cref="StartTasks"/> has run, so the registered tasks start only once.
        /// </summary>
        private int _tasksStarted;

        /// <summary>
        /// Starts every task registered with <see cref="RegisterTask"/> and <see cref="RegisterPeriodicTask"/>.
        /// Does not block: each task runs on the thread pool, and <see cref="StopAsync"/> waits for them.
        /// </summary>
        /// <remarks>
        /// Allowed once, after <see cref="StartAsync"/> has begun. A <see cref="ModuleManager"/> calls it for its
        /// modules; a module run on its own must call it after <see cref="StartAsync"/>.
        /// </remarks>
        [PublicAPI]
        public void StartTasks()
        {
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Starting || _state == ModuleState.Started);
            Ensure.That($"{nameof(StartTasks)} called once", Interlocked.Exchange(ref _tasksStarted, 1) == 0);

            foreach (var taskCreator in _taskCreators)
            {
                // Each creator hands the work to the thread pool and returns at once; the task is
                // kept so StopAsync can wait for it and see its failure.
                _tasks.TryAdd(taskCreator(), VoidResult.Instance);
            }
        }
    }
}
