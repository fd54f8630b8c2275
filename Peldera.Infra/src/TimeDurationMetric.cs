using System;

namespace Peldera.Infra
{
    /// <summary>
    ///     A time duration metric
    /// </summary>
    public sealed class TimeDurationMetric : MetricData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TimeDurationMetric"/> class.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="duration">The duration.</param>
        public TimeDurationMetric(DateTime dateTime, TimeSpan duration)
        {
            // Uses the full type name, which replaces the snake_case default from the base
            // constructor.
            MetricName = GetType().ToString();
            Unit = MetricUnit.Milliseconds;
            Value = duration.TotalMilliseconds;
            // Goes through the base setter, so the timestamp is stored in UTC.
            TimestampUtc = dateTime;
        }
    }
}
