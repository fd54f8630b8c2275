/*
 * Retry settings for one call and the delay before each attempt.
 */
using System;

namespace Peldera.MicroserviceCommunication.ApiClient
{
  public class MicroserviceRestRequestRetryOptions
  {
    public const int DefaultRetryCount = 5;
    public const double DefaultSleepDurationMultiplier = 1.7;
    public const long DefaultSleepDurationMs = 500;

    public int RetryCount { get; set; } = DefaultRetryCount;

    public double SleepDurationMultiplier { get; set; } = DefaultSleepDurationMultiplier;

    public TimeSpan SleepDuration { get; set; } = TimeSpan.FromMilliseconds(DefaultSleepDurationMs);

    public TimeSpan GetAttemptDelay(int attempt)
    {
      // The delay is SleepDuration times the multiplier raised to attempt minus one, cut to whole
      // milliseconds. With the defaults: attempt 1 gives 500, attempt 2 gives 850, attempt 3 gives
      // 1445.
      return TimeSpan.FromMilliseconds((long) (this.SleepDuration.TotalMilliseconds * Math.Pow(this.SleepDurationMultiplier, attempt - 1)));
    }
  }
}
