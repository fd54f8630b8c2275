/*
 * Connector for dependency command arguments that passes subscriptions and sends straight to a
 * pass-through connector. On construction it attaches the command-line step to itself.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Local;

namespace Peldera.SourceResolver.Services
{
    public sealed class DependencyCommandConnector<TServiceMarker, TContext> : IConnector<DependencyCommandArguments<TServiceMarker>, TContext>
        where TContext : IScanContext
    {
        private readonly IConnector<DependencyCommandArguments<TServiceMarker>, TContext> _decorated;

        public DependencyCommandConnector(PassThroughConnector<DependencyCommandArguments<TServiceMarker>, TContext> decorated, ICommandLineStep<TServiceMarker, TContext> cliStep)
        {
            // Assigned before Init, so a step that calls Subscribe or SendAsync during Init
            // already reaches the decorated connector; the cast below throws if the step does not
            // implement IPipelineStep for these arguments.
            _decorated = decorated;
            ((IPipelineStep<DependencyCommandArguments<TServiceMarker>, TContext>)cliStep).Init(this);
        }
        
        public IDisposable Subscribe(Func<IContextualPayload<DependencyCommandArguments<TServiceMarker>, TContext>, Task> inputHandler) =>
            _decorated.Subscribe(inputHandler);

        public Task SendAsync(IContextualPayload<DependencyCommandArguments<TServiceMarker>, TContext> payload) =>
            _decorated.SendAsync(payload);
    }
}
