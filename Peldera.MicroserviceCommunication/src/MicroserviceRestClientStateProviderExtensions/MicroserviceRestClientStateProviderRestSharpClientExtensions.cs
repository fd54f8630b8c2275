/*
 * Low-level hooks that add client or request adapters, or swap the client factory, on the state's
 * options. The content and header helpers are built on the two Add methods.
 */
using System;
using Peldera.Infra;
using RestSharp;
using RestSharp.Serialization;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions
{
  public static class MicroserviceRestClientStateProviderRestSharpClientExtensions
  {
    public static IMicroserviceRestClientState AddRestRequestAdapter(this IMicroserviceRestClientStateProvider stateProvider, Action<IRestRequest> restRequestAdapter)
    {
      Ensure.NotNull(nameof(restRequestAdapter), restRequestAdapter);

      var state = stateProvider.GetState();
      // Request adapters are appended and run in registration order on each request built from
      // these options.
      state.Options.RestRequestAdapters.Add(restRequestAdapter);
      return state;
    }

    public static IMicroserviceRestClientState AddRestClientAdapter(this IMicroserviceRestClientStateProvider stateProvider, Action<IRestClient> restClientAdapter)
    {
      Ensure.NotNull(nameof(restClientAdapter), restClientAdapter);

      var state = stateProvider.GetState();
      state.Options.RestClientAdapters.Add(restClientAdapter);
      return state;
    }

    public static IMicroserviceRestClientState SetRestClientFactory(this IMicroserviceRestClientStateProvider stateProvider, Func<string, IRestClient> restClientFactory)
    {
      Ensure.NotNull(nameof(restClientFactory), restClientFactory);

      var state = stateProvider.GetState();
      // The factory receives the base URL; the client adapters still run on whatever client it
      // returns.
      state.Options.RestClientFactory = restClientFactory;
      return state;
    }
  }
}
