using System;

namespace Peldera.Infra
{
    /// <summary>
    /// Represents a sample taken during a performance tracking.
    /// </summary>
    public sealed class TrackingSample
    {
        /// <summary>
        /// The time the sample was taken
        /// </summary>
        public DateTime SampleTaken { get; }
        
        /// <summary>
        /// The name of the sample, can be used to identify where exactly the sample was taken
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The interval elapsed between the previous taken sample. If no sample was taken, 
        /// the interval is between the previous sample, or if it's the first sample - between the operation.
        /// You can use this metric to evaluate the consistency of you'r system
        /// </summary>
        public TimeSpan SampleInterval { get; }

        /// <summary>
        /// The number of milliseconds elapsed between the previous taken sample. If no sample was taken, 
        /// the interval is between the previous sample, or if it's the first sample - between the operation.
        /// You can use this metric to evaluate the consistency of you'r system
        /// </summary>
        public int SampleIntervalMillisecond => (int) SampleInterval.TotalMilliseconds;

        /// <summary>
        /// The time elapsed between the operation start 
        /// </summary>
        public TimeSpan TimeFromStart { get; }

        /// <summary>
        /// The number of milliseconds elapsed between the operation start 
        /// </summary>
        public int TimeFromStartMillisecond => (int)TimeFromStart.TotalMilliseconds;

        /// <summary>
        /// Instantiates a new instance of <see cref="TrackingSample"/>
        /// </summary>
        /// <param name="sampleName">A name of the sample being created. Can be used to identify from where the sample was taken</param>
        /// <param name="sampleInterval">The time elapsed between the previous taken sample, 
        /// or if it's the first sample - since the start of the action tracking</param>
        /// <param name="startTime">The time the operation tracking started</param>
        public TrackingSample(string sampleName, TimeSpan sampleInterval, DateTime startTime)
        {
            // Taken in UTC at construction; startTime must also be UTC for TimeFromStart to be
            // correct.
            SampleTaken = DateTime.UtcNow;
            Name = sampleName;
            SampleInterval = sampleInterval;
            // For example, a start at 10:00:00.000 and a sample at 10:00:01.250 give 1250 ms.
            TimeFromStart = SampleTaken - startTime;
        }
    }
}
