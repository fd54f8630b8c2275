using System;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// The details of an action tracked by an <see cref="ActionPerformanceTracker"/>
    /// </summary>
    [PublicAPI]
    public interface IPerformanceTrackingContext
    {
        /// <summary>
        /// Gets the time, in UTC, the tracking context was created.
        /// </summary>
        DateTime StartTime { get; }

        /// <summary>
        /// Gets the id that ties together everything recorded for this action.
        /// </summary>
        Guid CorrelationId { get; }

        /// <summary>
        /// Gets the id of the tracked action.
        /// </summary>
        string ActionId { get; }

        /// <summary>
        /// Gets the status of the tracked action.
        /// </summary>
        ActionStatus Status { get; }

        /// <summary>
        /// Gets the whole milliseconds the action took; 0 until tracking stops.
        /// </summary>
        int ElapsedMilliseconds { get; }

        /// <summary>
        /// Gets the user defined metadata of the action, if any.
        /// </summary>
        [CanBeNull]
        object Metadata { get; }
    }
}
