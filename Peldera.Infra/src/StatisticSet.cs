using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    ///     Statistic values of a metric.
    /// </summary>
    [PublicAPI]
    public sealed class StatisticSet
    {
        /// <summary>
        /// Plain values with no checks; nothing here keeps Minimum at or below Maximum.
        /// </summary>
        public double Maximum { get; set; }

        public double Minimum { get; set; }

        public double SampleCount { get; set; }

        public double Sum { get; set; }
    }
}
