/*
 * Holds the mutable details of one tracked action, with every field a settable property and the
 * start time stamped when the object is built.
 */
using System;

namespace Peldera.Infra
{
    /// <summary>
    /// Mutable implementation of <see cref="IPerformanceTrackingContext"/>
    /// </summary>
    public sealed class PerformanceTrackingContext : IPerformanceTrackingContext
    {
        /// <inheritdoc />
        public PerformanceTrackingContext()
        {
            // Stamped in UTC because TrackingSample computes its time from start as
            // DateTime.UtcNow minus this value.
            StartTime = DateTime.UtcNow;
        }

        /// <inheritdoc />
        public DateTime StartTime { get; set; }

        /// <inheritdoc />
        public Guid CorrelationId { get; set; }

        /// <inheritdoc />
        public string ActionId { get; set; }

        /// <inheritdoc />
        public ActionStatus Status { get; set; }

        /// <inheritdoc />
        public int ElapsedMilliseconds { get; set; }

        /// <inheritdoc />
        public object Metadata { get; set; }
    }
}
