namespace Peldera.Infra
{
    /// <summary>
    /// A metric to send to the metric system. <see cref="MetricClient"/> serialises the whole object it is
    /// given, so the members come from the concrete class, such as <see cref="MetricData"/>.
    /// </summary>
    public interface IMetricData
    {
    }
}
