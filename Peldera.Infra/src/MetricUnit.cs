namespace Peldera.Infra
{
    /// <summary>
    /// The unit of a metric value. <see cref="MetricClient"/> writes it as its number.
    /// </summary>
    public enum MetricUnit
    {
        /// <summary>
        /// The unit of a metric that sets none.
        /// </summary>
        None,
        Count,
        Milliseconds
    }
}
