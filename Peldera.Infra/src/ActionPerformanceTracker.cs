using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Tracks the performance for a single action. The results of the tracking can be taken by polling the <see cref="TrackingContext"/>
    /// or from the samples taken with <see cref="TakeSample"/>.
    /// </summary>
    [PublicAPI]
    public sealed class ActionPerformanceTracker
    {
        private Stopwatch _stopwatch;
        private readonly PerformanceTrackingContext _trackingContext;

        /// <summary>
        /// The context containing the details of the tracked action
        /// </summary>
        [NotNull]
        public IPerformanceTrackingContext TrackingContext => _trackingContext;

        private readonly List<TrackingSample> _samples = new List<TrackingSample>();
        private readonly object _sampleLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionPerformanceTracker"/> class.
        /// </summary>
        /// <param name="actionId">The id of the tracked action.</param>
        /// <param name="actionMetadata">Optional metadata to add to the results</param>
        public ActionPerformanceTracker([NotNull] string actionId, [CanBeNull] object actionMetadata = null)
        {
            _trackingContext = new PerformanceTrackingContext
            {
                Status = ActionStatus.Started,
                CorrelationId = Guid.NewGuid(),
                ActionId = actionId,
                Metadata = actionMetadata
            };

        }

        /// <summary>
        /// Returns a new instance of an <see cref="ActionPerformanceTracker"/> that would be measuring a specific user defined action
        /// </summary>
        /// <param name="actionId">The id of the tracked action.</param>
        /// <param name="actionMetadata">Optional metadata to add to the results</param>
        /// <returns>A running instance of an <see cref="ActionPerformanceTracker"/></returns>
        public static ActionPerformanceTracker StartNewTracker([NotNull] string actionId, [CanBeNull] object actionMetadata = null)
        {
            var actionPerformanceTracker = new ActionPerformanceTracker(actionId, actionMetadata);
            actionPerformanceTracker.StartTracking();
            return actionPerformanceTracker;
        }

        /// <summary>
        /// Starts the tracking process manually, to be used only if the tracker wasn't instantiated by <see cref="StartNewTracker"/>
        /// </summary>
        public void StartTracking()
        {
            // A stopped tracker reports not running, so this allows a restart; a new stopwatch
            // resets the elapsed time, but samples already taken are kept.
            if (IsRunning())
            {
                throw new InvalidOperationException("Tried to start an already running tracker");
            }

            _stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Takes a sample of the tracking process. The sample would have its elapsed time, and a user defined name that can be used 
        /// to identify that specific sample.
        /// </summary>
        /// <param name="sampleName">A user defined name of the sample being taken</param>
        /// <returns>The completed <see cref="TrackingSample"/></returns>
        /// <exception cref="InvalidOperationException">If the trackers isn't running</exception>
        public TrackingSample TakeSample([NotNull] string sampleName)
        {
            // The lock makes the read of the last sample and the add one step, so samples taken at
            // the same moment do not both measure from the same previous one.
            lock (_sampleLock)
            {
                if (!IsRunning())
                {
                    throw new InvalidOperationException("Tried to sample non-running tracker");
                }

                // The first interval is stopwatch time since the start; later ones are wall-clock
                // time since the previous sample. For example, samples at 120 ms and 300 ms give
                // intervals of 120 ms and 180 ms.
                var sampleInterval = !_samples.Any() 
                    ? _stopwatch.Elapsed 
                    : DateTime.UtcNow - _samples.Last().SampleTaken;

                // Time from start uses the context StartTime, set when the tracker was built and
                // not when tracking started, so it also counts any gap before StartTracking.
                var trackingSample = new TrackingSample(sampleName, sampleInterval, TrackingContext.StartTime);

                _samples.Add(trackingSample);

                return trackingSample;
            }
        }

        /// <summary>
        /// Stops tracking a specific action and calculates the final results including the elapsed time and the resulting status. This 
        /// action can only be performed once, calling it on a non-running tracker throws
        /// </summary>
        /// <param name="status">The finished status result of the action being tracked</param>
        public void StopTracking(ActionStatus status)
        {
            if (!IsRunning())
            {
                throw new InvalidOperationException("Tried to stop non-running tracker");
            }

            // Once stopped, IsRunning is false, so any later TakeSample or StopTracking throws.
            _stopwatch.Stop();

            // Truncated to whole milliseconds: 12.9 ms is stored as 12.
            _trackingContext.ElapsedMilliseconds = (int)_stopwatch.Elapsed.TotalMilliseconds;
            _trackingContext.Status = status;
        }

        /// <summary>
        /// Indicates if the tracker is currently running
        /// </summary>
        [Pure]
        public bool IsRunning()
        {
            // Null until StartTracking, so a tracker built with the constructor alone reports not
            // running.
            return _stopwatch != null && _stopwatch.IsRunning;
        }
    }
}
