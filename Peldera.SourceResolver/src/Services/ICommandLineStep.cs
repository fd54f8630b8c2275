using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Services
{
    /// <summary>
    /// The step that runs the package manager commands of one kind, told apart by its marker type.
    /// </summary>
    public interface ICommandLineStep<TServiceMarker, TContext> : IPipelineStep<DependencyCommandArguments<TServiceMarker>, TContext>
        where TContext : IScanContext
    {
    }
}
