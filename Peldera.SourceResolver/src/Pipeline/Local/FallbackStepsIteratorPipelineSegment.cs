/*
 * Runs an ordered list of nested steps on each input until one of them gives a result that should
 * not fall back to the next step, then sends that result onward. The steps are resolved from a
 * child lifetime scope built from a branch module, and they are sorted by a caller-supplied key.
 * For an input that passes the filter, each step in turn is wrapped in a CurrentStageWrapper. The
 * wrapper acts as that step's input port and, through a shared DelegatingOutputPort, captures the
 * step's output. The wrapper's result is checked against the fallback condition, which decides
 * whether the loop moves to the next step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Autofac;
using Autofac.Builder;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public sealed class FallbackStepsIteratorPipelineSegment<TInput, TOutput, TContext> : IPipelineStep<TInput, TContext>,
        IDisposable
        where TContext : IScanContext
    {
        private readonly IOutputPort<TOutput, TContext> _outputPort;
        private readonly string _diagnosticsScopeName;
        private readonly Func<TInput, TContext, bool> _inputFilter;
        private readonly Func<TOutput, TContext, IContextualPayload<TOutput, TContext>, bool> _fallbackCondition;
        /// <summary>
        /// By default the value and context are ignored, and the decision is whatever HandleError
        /// returns for the result payload when given an empty handler.
        /// </summary>
        private static readonly Func<TOutput, TContext, IContextualPayload<TOutput, TContext>, bool>
            DefaultFallbackCondition = (_, __, payload) => payload.HandleError((exception, context) => {});

        private readonly DelegatingOutputPort _nestedStepsOutputPort;
        private readonly IEnumerable<IPipelineStep<TInput, TContext>> _relatedSteps;
        private readonly IDisposable _nestedScope;
        private CurrentStageWrapper _currentStageWrapper;

        public FallbackStepsIteratorPipelineSegment(
            IOutputPort<TOutput, TContext> outputPort,
            ILifetimeScope scope,
            IBranchModule nestedStepsModule,
            string diagnosticsScopeName,
            Func<TInput, TContext, bool> inputFilter,
            Func<IPipelineStep<TInput, TContext>, int> stepsOrderKeySelector,
            Func<TOutput, TContext, IContextualPayload<TOutput, TContext>, bool> fallbackCondition = null)
        {
            _outputPort = outputPort;
            _diagnosticsScopeName = diagnosticsScopeName;
            _inputFilter = inputFilter;
            _fallbackCondition = fallbackCondition ?? DefaultFallbackCondition;
            _nestedStepsOutputPort = new DelegatingOutputPort();

            (_relatedSteps, _nestedScope) =
                InitializeNestedSteps(scope, nestedStepsModule, stepsOrderKeySelector);
        }

        /// <summary>
        /// The delegating port is registered under its interfaces in the child scope, so nested
        /// steps resolved there receive it as their output port. Steps are resolved by the module's
        /// input step types and sorted by ascending key.
        /// </summary>
        private (IList<IPipelineStep<TInput, TContext>> relatedSteps, IDisposable nestedScope) InitializeNestedSteps(
            ILifetimeScope scope, IBranchModule nestedStepsModule,
            Func<IPipelineStep<TInput, TContext>, int> stepsOrderKeySelector)
        {
            var nestedScope = scope.BeginLifetimeScope(builder =>
            {
                builder.RegisterModule(nestedStepsModule);
                builder.RegisterInstance(_nestedStepsOutputPort)
                    .AsImplementedInterfaces();
            });
            return (nestedStepsModule.BranchInputStepTypes.Select(type => nestedScope.Resolve(type))
                .Cast<IPipelineStep<TInput, TContext>>()
                .OrderBy(stepsOrderKeySelector).ToImmutableList(), nestedScope);
        }

        public Task Init(IInputPort<TInput, TContext> inputPort) =>
            inputPort.SubscribeAsync(HandleInputPayload);

        private Task HandleInputPayload(
            IContextualPayload<TInput, TContext> inputPayload) =>
            inputPayload.HandleValueAsync(async (input, context) => { await ProcessSteps(inputPayload, input, context); });

        private async Task ProcessSteps(IContextualPayload<TInput, TContext> inputPayload, TInput input,
            TContext context)
        {
            if (!_inputFilter(input, context))
            {
                return;
            }

            using (context.CreateNewNestedScope(_diagnosticsScopeName))
            {
                // This ignored payload is what gets sent if the step list is empty.
                var resultPayload = inputPayload.Process<TOutput>((_, __) => OptionalValue<TOutput>.Ignored);

                foreach (var step in _relatedSteps)
                {
                    // Each step gets a new wrapper, and the wrapper redirects the shared nested
                    // output port to itself. The step's output therefore completes this wrapper's
                    // wait and not a previous one.
                    _currentStageWrapper = new CurrentStageWrapper(step, _nestedStepsOutputPort);
                    resultPayload = await _currentStageWrapper.InvokeStep(inputPayload);

                    // The value stays at its default when the payload carries no value, for
                    // example when it holds an error.
                    TOutput outputValue = default;
                    resultPayload.HandleValue((value, _) => outputValue = value);

                    // A false condition makes this step's result final. A true condition moves on
                    // to the next step. If every step meets the condition, the last step's result
                    // is the one sent.
                    if (!_fallbackCondition(outputValue, resultPayload.Context, resultPayload))
                    {
                        break;
                    }
                }

                await _outputPort.SendAsync(resultPayload);
            }
        }

        /// <summary>
        /// Disposing the child scope releases the steps and any other components resolved from it.
        /// </summary>
        public void Dispose()
        {
            _nestedScope.Dispose();
        }

        private sealed class DelegatingOutputPort : IOutputPort<TOutput, TContext>
        {
            private CurrentStageWrapper _stageWrapper;

            /// <summary>
            /// Output that arrives before any wrapper is set is dropped, and a completed task is
            /// returned.
            /// </summary>
            public Task SendAsync(IContextualPayload<TOutput, TContext> payload) =>
                _stageWrapper?.SendAsync(payload) ?? Task.CompletedTask;

            public void RedirectTo(CurrentStageWrapper stageWrapper)
            {
                _stageWrapper = stageWrapper;
            }
        }

        /// <summary>
        /// Connects one step for one invocation: it feeds the input into the step and turns the
        /// step's first output into the result of InvokeStep.
        /// </summary>
        private sealed class CurrentStageWrapper : IInputPort<TInput, TContext>, IOutputPort<TOutput, TContext>
        {
            private readonly IPipelineStep<TInput, TContext> _step;
            private Func<IContextualPayload<TInput, TContext>, Task> _inputHandler;
            private readonly TaskCompletionSource<IContextualPayload<TOutput, TContext>> _stepCompletionSource = new TaskCompletionSource<IContextualPayload<TOutput, TContext>>();

            public CurrentStageWrapper(IPipelineStep<TInput, TContext> step,
                DelegatingOutputPort stepOutputPort)
            {
                _step = step;

                stepOutputPort.RedirectTo(this);
            }

            public IDisposable Subscribe(Func<IContextualPayload<TInput, TContext>, Task> inputHandler)
            {
                _inputHandler = inputHandler;

                return Disposable.Empty;
            }

            /// <summary>
            /// Init is expected to make the step subscribe, which stores _inputHandler. The input
            /// is then delivered, and the returned task completes only when the step sends output
            /// through the delegating port.
            /// </summary>
            public async Task<IContextualPayload<TOutput, TContext>> InvokeStep(
                IContextualPayload<TInput, TContext> inputPayload)
            {
                await _step.Init(this);
                await _inputHandler(inputPayload);
                
                return await _stepCompletionSource.Task;
            }

            public Task SendAsync(IContextualPayload<TOutput, TContext> payload)
            {
                // TaskCompletionSource.SetResult throws if it is called a second time, so a
                // wrapper accepts exactly one output.
                _stepCompletionSource.SetResult(payload);
                
                return Task.CompletedTask;
            }
        }
    }
}
