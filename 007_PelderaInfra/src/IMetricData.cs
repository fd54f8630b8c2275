using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// A metric to send to the metric system
    /// </summary>
    [PublicAPI]
    public interface IMetricData
    {
        /// <summary>
        /// Gets the name of the metric.
        /// </summary>
        string MetricName { get; }

        /// <summary>
        /// Gets the dimensions (name and value pairs) that describe the metric.
        /// </summary>
        IDictionary<string, string> Dimensions { get; }

        /// <summary>
        /// Gets the time the metric was taken, in UTC.
        /// </summary>
        DateTime TimestampUtc { get; }

        /// <summary>
        /// Gets the unit of the values.
        /// </summary>
        MetricUnit Unit { get; }

        /// <summary>
        /// Gets the single value of the metric.
        /// </summary>
        double Value { get; }

        /// <summary>
        /// Gets the values of the metric when it holds more than one.
        /// </summary>
        IReadOnlyCollection<double> Values { get; }

        /// <summary>
        /// Gets how many times each of <see cref="Values"/> occurred.
        /// </summary>
        IReadOnlyCollection<double> Counts { get; }

        /// <summary>
        /// Gets the statistic values of the metric.
        /// </summary>
        StatisticSet StatisticValues { get; }

        /// <summary>
        /// Gets the storage resolution in seconds, between 1 and 60.
        /// </summary>
        int StorageResolution { get; }
    }
}
