namespace Peldera.Infra
{
    /// <summary>
    /// The unit of a metric value
    /// </summary>
    public enum MetricUnit
    {
        None,
        Count,
        Percent,
        Seconds,
        Milliseconds,
        Microseconds,
        Bytes,
        Kilobytes,
        Megabytes,
        Gigabytes,
        Terabytes,
        Bits,
        Kilobits,
        Megabits,
        Gigabits,
        Terabits,
        BytesPerSecond,
        KilobytesPerSecond,
        MegabytesPerSecond,
        GigabytesPerSecond,
        TerabytesPerSecond,
        BitsPerSecond,
        KilobitsPerSecond,
        MegabitsPerSecond,
        GigabitsPerSecond,
        TerabitsPerSecond,
        CountPerSecond
    }
}
