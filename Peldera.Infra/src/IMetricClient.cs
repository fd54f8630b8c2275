using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// A client that sends metrics to the metric system
    /// </summary>
    [PublicAPI]
    public interface IMetricClient : IDisposable
    {
        /// <summary>
        /// Sends a single metric.
        /// </summary>
        /// <param name="metricData">The metric to send</param>
        /// <returns>An awaitable task</returns>
        [NotNull]
        Task SendMetricAsync([NotNull] IMetricData metricData);
    }
}
