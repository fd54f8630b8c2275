/*
 * Validator that reports every tool as available for any dependency type and consumer, without
 * running any check.
 */
namespace Peldera.SourceResolver.Services
{
    public sealed class NoopInstalledToolsValidator : IInstalledToolsValidator
    {
        public bool IsAvailableFor<TToolConsumer>(DependencyType dependencyType, TToolConsumer toolConsumer)
        {
            return true;
        }
    }
}
