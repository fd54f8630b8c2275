namespace Peldera.Infra
{
    /// <summary>
    /// The status of an action tracked by an <see cref="ActionPerformanceTracker"/>
    /// </summary>
    public enum ActionStatus
    {
        /// <summary>
        /// The action is running.
        /// </summary>
        Started,

        /// <summary>
        /// The action finished successfully.
        /// </summary>
        Succeeded
    }
}
