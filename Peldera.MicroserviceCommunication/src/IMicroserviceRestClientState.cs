/*
 * A client state pairs request options with a client, and both the client and the state expose
 * GetState to obtain one.
 */
namespace Peldera.MicroserviceCommunication.ApiClient
{
    public interface IMicroserviceRestClientState : IMicroserviceRestClientStateProvider
    {
        MicroserviceRestRequestOptions Options { get; }

        IMicroserviceRestClient MicroserviceRestClient { get; }
    }

    public interface IMicroserviceRestClientStateProvider
    {
        IMicroserviceRestClientState GetState();
    }
}
