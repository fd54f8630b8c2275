namespace Peldera.Infra
{
    /// <summary>
    /// The life-cycle states of a <see cref="Module"/>, in the order a module passes through them.
    /// </summary>
    public enum ModuleState
    {
        /// <summary>
        /// Built; tokens and tasks may still be registered.
        /// </summary>
        Creating,

        /// <summary>
        /// <see cref="Module.StartAsync"/> is running.
        /// </summary>
        Starting,

        /// <summary>
        /// Started; registered tasks may be started.
        /// </summary>
        Started,

        /// <summary>
        /// <see cref="Module.StopAsync"/> is running.
        /// </summary>
        Stopping,

        /// <summary>
        /// Stopped; the module cannot be started again.
        /// </summary>
        Stopped
    }
}
