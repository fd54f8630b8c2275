/*
 * Turn off logging of successful or failed requests for calls made from the state. Both flags
 * start true in the options and are passed on to the executor.
 */
namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions
{
  public static class MicroserviceRestClientStateProviderTelemetryExtensions
  {
    public static IMicroserviceRestClientState WithoutSuccessLogs(this IMicroserviceRestClientStateProvider stateProvider)
    {
      var state = stateProvider.GetState();
      state.Options.LogSuccessfulRequests = false;
      return state;
    }

    public static IMicroserviceRestClientState WithoutErrorLogs(this IMicroserviceRestClientStateProvider stateProvider)
    {
      var state = stateProvider.GetState();
      state.Options.LogFailedRequests = false;
      return state;
    }
  }
}
