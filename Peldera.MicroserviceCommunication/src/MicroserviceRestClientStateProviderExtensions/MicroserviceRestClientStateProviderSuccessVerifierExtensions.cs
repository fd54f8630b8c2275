/*
 * Replace the predicate that decides whether a response counts as a success.
 */
using System.Linq;
using System.Net;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions
{
  public static class MicroserviceRestClientStateProviderSuccessVerifierExtensions
  {
    public static IMicroserviceRestClientState AllowStatusCodes(this IMicroserviceRestClientStateProvider stateProvider, params HttpStatusCode[] statusCodes)
    {
      // Normal success still passes and the listed codes are added; for example, NotFound lets a
      // 404 pass. This replaces any earlier verifier, so a second call keeps only its own list.
      return stateProvider.WithSuccessVerifier(x => x.IsSuccessful || statusCodes.Contains(x.StatusCode));
    }

    public static IMicroserviceRestClientState WithSuccessVerifier(this IMicroserviceRestClientStateProvider stateProvider, System.Func<IRestResponse, bool> successVerifier)
    {
      var state = stateProvider.GetState();
      state.Options.SuccessVerifier = successVerifier;
      return state;
    }
  }
}
