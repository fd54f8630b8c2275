/*
 * Checks whether tools for a dependency type are available to a given consumer.
 */
namespace Peldera.SourceResolver.Services
{
    public interface IInstalledToolsValidator
    {
        bool IsAvailableFor<TToolConsumer>(DependencyType dependencyType, TToolConsumer toolConsumer);
    }
}
