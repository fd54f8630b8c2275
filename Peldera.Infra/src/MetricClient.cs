using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace Peldera.Infra
{
    /// <summary>
    /// The client for sending metrics to the metric service
    /// </summary>
    public sealed class MetricClient : IMetricClient
    {
        /// <inheritdoc />
        public Task SendMetricAsync(IMetricData metricData)
        {
            Ensure.NotNull(nameof(metricData), metricData);

            // The whole metric is serialized, including Counts, Values and StatisticValues, and
            // written to stdout; nothing is sent over the network.
            var jsonSerialized = JsonConvert.SerializeObject(metricData);

            Console.WriteLine("MetricData: " + jsonSerialized);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Extensions helper for <see cref="MetricClient"/> objects
    /// </summary>
    [PublicAPI]
    public static class MetricClientExtensions
    {
        /// <summary>
        /// Sends a message count for a specific request error metric
        /// </summary>
        /// <param name="metricClient">The metric client object</param>
        /// <param name="resource">The resource of where the metric has been raised</param>
        /// <param name="metricName">The metric name</param>
        /// <param name="count">The count of the specific metric, by default 1</param>
        /// <returns>An awaitable task</returns>
        public static Task SendRequestErrorMetric(
            [NotNull] this IMetricClient metricClient,
            [NotNull] string resource,
            [NotNull] string metricName,
            int count = 1)
        {
            // For example, metric name "FooBar" becomes foo_bar_request_message_error_count,
            // assuming ConvertCamelCaseToUnderscore splits at capitals.
            return metricClient.SendCountMetric(resource, $"{metricName.ConvertCamelCaseToUnderscore()}_request_message_error_count", count);
        }

        /// <summary>
        /// Sends a message count for a specific request metric
        /// </summary>
        /// <param name="metricClient">The metric client object</param>
        /// <param name="resource">The resource of where the metric has been raised</param>
        /// <param name="metricName">The metric name</param>
        /// <param name="count">The count of the specific metric, by default 1</param>
        /// <returns>An awaitable task</returns>
        public static Task SendRequestMetric(
            [NotNull] this IMetricClient metricClient,
            [NotNull] string resource,
            [NotNull] string metricName,
            int count = 1)
        {
            return metricClient.SendCountMetric(resource, $"{metricName.ConvertCamelCaseToUnderscore()}_request_message_count", count);
        }

        /// <summary>
        /// Sends a message count for a specific general metric
        /// </summary>
        /// <param name="metricClient">The metric client object</param>
        /// <param name="resource">The resource of where the metric has been raised</param>
        /// <param name="metricName">The metric name</param>
        /// <param name="count">The count of the specific metric, by default 1</param>
        /// <returns>An awaitable task</returns>
        public static Task SendCountMetric(
            [NotNull] this IMetricClient metricClient,
            [NotNull] string resource,
            [NotNull] string metricName,
            int count = 1)
        {
            // Checked here and not in the two wrappers, so a null metricName in those fails inside
            // ConvertCamelCaseToUnderscore first.
            Ensure.NotNullOrEmpty(nameof(resource), resource);
            Ensure.NotNullOrEmpty(nameof(metricName), metricName);

            // The name set here replaces the type-derived default set by the MetricData
            // constructor.
            var countMetricData = new GeneralMetricData
            {
                MetricName = metricName,
                Value = count,
                Unit = MetricUnit.Count
            };

            // Each count metric carries exactly one dimension, "resource".
            countMetricData.Dimensions.Add("resource", resource);

            return metricClient.SendMetricAsync(countMetricData);
        }
    }
}
