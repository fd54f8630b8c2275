namespace Peldera.Infra
{
    /// <summary>
    ///     A general metrics object
    /// </summary>
    public sealed class GeneralMetricData : MetricData
    {
    }
}
