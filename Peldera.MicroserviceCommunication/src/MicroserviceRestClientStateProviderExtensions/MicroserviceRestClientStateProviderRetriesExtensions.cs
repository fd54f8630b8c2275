/*
 * Set retry options on the state. The three-argument form sets the count, the multiplier and the
 * base delay. The one-argument form changes only the count, and WithoutRetries sets the count to
 * zero.
 */
using System;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions
{
  public static class MicroserviceRestClientStateProviderRetriesExtensions
  {
    public static IMicroserviceRestClientState WithRetries(this IMicroserviceRestClientStateProvider stateProvider, int retryCount, double sleepDurationMultiplier, TimeSpan sleepDuration)
    {
      var state = stateProvider.GetState();
      state.Options.Retries.RetryCount = retryCount;
      state.Options.Retries.SleepDurationMultiplier = sleepDurationMultiplier;
      state.Options.Retries.SleepDuration = sleepDuration;
      return state;
    }

    public static IMicroserviceRestClientState WithRetries(this IMicroserviceRestClientStateProvider stateProvider, int retryCount)
    {
      var state = stateProvider.GetState();
      // The multiplier and delay keep their current values, 1.7 and 500 ms unless changed.
      state.Options.Retries.RetryCount = retryCount;
      return state;
    }

    public static IMicroserviceRestClientState WithoutRetries(this IMicroserviceRestClientStateProvider stateProvider)
    {
      var state = stateProvider.GetState();
      state.Options.Retries.RetryCount = 0;
      return state;
    }
  }
}
