using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// A module is a component that does something, it has a live-cycle that should be followed. Use this class if you
    /// don't have dependencies nor child modules.
    /// </summary>
    public abstract partial class Module
    {
        [NotNull] private readonly List<Func<Task>> _taskCreators;

        [NotNull] private readonly ConcurrentDictionary<Task, VoidResult> _tasks;

        /// <summary>
        /// The current state of the <see cref="Module"/>
        /// </summary>
        private ModuleState _state;

        /// <summary>
        /// Initializes a new instance of the <see cref="Module"/> class.
        /// Should not execute any blocking calls.
        /// </summary>
        protected Module()
        {
            _taskCreators = new List<Func<Task>>();
            _tasks = new ConcurrentDictionary<Task, VoidResult>();

            CancellationTokenSource = new CancellationTokenSource();

            // Every module begins in Creating, the only state in which tokens and tasks may be
            // registered.
            SetState(ModuleState.Creating);
        }

        /// <summary>
        /// The <see cref="CancellationTokenSource"/> used to cancel any outgoing operations
        /// </summary>
        [NotNull] protected CancellationTokenSource CancellationTokenSource { get; }

        /// <summary>
        /// Gets <see cref="CancellationTokenSource"/>.Token
        /// </summary>
        [NotNull] protected CancellationToken CancellationToken => CancellationTokenSource.Token;

        /// <summary>
        /// Registers a the specified cancellation token.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public void RegisterCancellationToken([NotNull] CancellationToken cancellationToken)
        {
            // Only while Creating: once started, a newly linked token would not reach tasks
            // already handed CancellationToken.
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Creating);

            // Links the outer token one way: cancelling it cancels this module, but cancelling
            // this module leaves the outer token untouched.
            cancellationToken.Register(() => CancellationTokenSource.Cancel());
        }

        /// <summary>
        /// Registers any communication mechanism and should not perform any blocking calls
        /// </summary>
        /// <remarks>
        /// Calls on <see cref="OnStartAsync"/> to start the actual work.
        /// </remarks>
        public async Task StartAsync()
        {
            // Start is allowed exactly once and only from Creating; a second call, or a call after
            // stopping, fails here.
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Creating);
            SetState(ModuleState.Starting);

            await OnStartAsync();

            SetState(ModuleState.Started);
        }

        /// <summary>
        /// Stops the actual work and unregisters any communication mechanism from the message broker.
        /// </summary>
        public async Task StopAsync()
        {
            // Stop is only valid after StartAsync has fully returned; a module whose OnStartAsync
            // threw stays in Starting and cannot be stopped.
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Started);
            SetState(ModuleState.Stopping);

            // Waits for every task recorded in _tasks before OnStopAsync runs, so a subclass's
            // stop work never overlaps work this module still has running.
            await _tasks.Keys.WhenAllAsync();
            
            await OnStopAsync();

            SetState(ModuleState.Stopped);
        }

        /// <summary>
        /// Registers the task.
        /// </summary>
        /// <param name="actionAsync">The action asynchronous.</param>
        protected void RegisterTask([NotNull] Func<Task> actionAsync)
        {
            Ensure.NotNull(nameof(actionAsync), actionAsync);
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Creating);

            // Only the creator is stored; nothing runs until the tasks are started, so
            // registration stays non-blocking as the constructor requires.
            _taskCreators.Add(() => actionAsync.Run());
        }

        /// <summary>
        /// Starts a action that would be run every <param name="interval"/>
        /// </summary>
        /// <param name="actionTask">The action which we want to perform in each Interval timespan</param>
        /// <param name="interval">The running interval of a action</param>
        protected void RegisterPeriodicTask([NotNull] Func<Task> actionTask, TimeSpan interval)
        {
            Ensure.NotNull(nameof(actionTask), actionTask);
            // Tasks must be registered while Creating, before any start, because the creator list
            // is not read again later.
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Creating);

            // The periodic loop gets this module's token, so cancelling CancellationTokenSource
            // (directly or through a registered token) ends it.
            _taskCreators.Add(() => actionTask.RunPeriodic(interval, CancellationToken));
        }

        /// <summary>
        /// Internally sets the state of the <see cref="Module"/>
        /// </summary>
        /// <param name="state">The new state</param>
        private void SetState(ModuleState state)
        {
            this._state = state;
        }

        /// <summary>
        /// Performs additional work after the module got started.
        /// </summary>
        protected virtual Task OnStartAsync() => Task.CompletedTask;

        /// <summary>
        /// Performs additional work before the module is stopped.
        /// </summary>
        protected virtual Task OnStopAsync() => Task.CompletedTask;
    }
}
