/*
 * Turns one call description into a sent request. It builds a RestSharp client from the base URL
 * using the options' client factory and adapters. It builds a request from the method, resource,
 * body, authentication header factory and request adapters. It then hands both, with the retry,
 * success check and logging settings, to the executor. GetState starts a fresh fluent state bound
 * to this client, so options set through the extension methods belong to that state alone.
 */
using System;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient
{
  public class MicroserviceRestClient : IMicroserviceRestClient, IMicroserviceRestClientStateProvider
  {
    private readonly IRestSharpClientCreator _restSharpClientCreator;
    private readonly IRestSharpRequestFactory _restSharpRequestFactory;
    private readonly IRestSharpRequestExecutor _restSharpRequestExecutor;

    public MicroserviceRestClient(IRestSharpClientCreator restSharpClientCreator,
                                  IRestSharpRequestFactory restSharpRequestFactory,
                                  IRestSharpRequestExecutor restSharpRequestExecutor)
    {
      _restSharpClientCreator = restSharpClientCreator ?? throw new ArgumentNullException(nameof(restSharpClientCreator));
      _restSharpRequestFactory = restSharpRequestFactory ?? throw new ArgumentNullException(nameof(restSharpRequestFactory));
      _restSharpRequestExecutor = restSharpRequestExecutor ?? throw new ArgumentNullException(nameof(restSharpRequestExecutor));
    }

    public Task<T> Execute<T>(Method method, string baseUrl, string resource, object body, MicroserviceRestRequestOptions options)
    {
      Ensure.NotNull(nameof(method), method);
      Ensure.NotNull(nameof(baseUrl), baseUrl);
      // Null options fall back to all defaults, so a call without any fluent setup still works.
      if (options is null)
      {
        options = new MicroserviceRestRequestOptions();
      }

      // A new client is built on every call, so client adapters run again for each request.
      var restSharpClient = _restSharpClientCreator.CreateClient(options.RestClientFactory, options.RestClientAdapters, baseUrl);
      var restSharpRequest = _restSharpRequestFactory.CreateRequest(method, resource, body, options.AuthenticationHeadersFactory, options.RestRequestAdapters);

      return _restSharpRequestExecutor.Execute<T>(restSharpClient, restSharpRequest, options.Retries, options.SuccessVerifier, options.LogSuccessfulRequests, options.LogFailedRequests);
    }

    public IMicroserviceRestClientState GetState()
    {
      return new MicroserviceRestClientState(this);
    }
  }
}
