/*
 * Holds one mutable options object tied to a client, so chained extension calls keep adding to the
 * same options. GetState returns this very instance, which lets the state and the client share one
 * provider interface.
 */
using Peldera.Infra;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using RestSharp;
using RestSharp.Deserializers;
using RestSharp.Serialization;

namespace Peldera.MicroserviceCommunication.ApiClient
{
  public class MicroserviceRestClientState : IMicroserviceRestClientState, IMicroserviceRestClientStateProvider
  {
    public MicroserviceRestRequestOptions Options { get; } = new MicroserviceRestRequestOptions();

    public MicroserviceRestClientState(IMicroserviceRestClient microserviceRestClient)
    {
      Ensure.NotNull(nameof(microserviceRestClient), microserviceRestClient);

      MicroserviceRestClient = microserviceRestClient;
    }
    
    public IMicroserviceRestClient MicroserviceRestClient { get; }

    public IMicroserviceRestClientState GetState()
    {
      return this;
    }
  }
}
