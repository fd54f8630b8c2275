/*
 * Per-call settings collected by the fluent state and read once by MicroserviceRestClient.Execute.
 * By default a plain RestClient is created for the base URL, all current context headers are sent,
 * RestSharp's IsSuccessful decides success, and both outcomes are logged.
 */
using System;
using System.Collections.Generic;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient
{
  public class MicroserviceRestRequestOptions
  {
    public Func<string, IRestClient> RestClientFactory { get; set; } = x => new RestClient(x);
    /// <summary>
    /// The adapter lists are getter-only and are filled in place by the extension methods.
    /// </summary>
    public IList<Action<IRestClient>> RestClientAdapters { get; } = new List<Action<IRestClient>>();
    public IList<Action<IRestRequest>> RestRequestAdapters { get; } = new List<Action<IRestRequest>>();
    public AuthenticationHeadersFactory AuthenticationHeadersFactory { get; set; } = x => x.CreateAllHeaders();
    public Func<IRestResponse, bool> SuccessVerifier { get; set; } = x => x.IsSuccessful;

    public MicroserviceRestRequestRetryOptions Retries { get; } = new MicroserviceRestRequestRetryOptions();
    public bool LogSuccessfulRequests { get; set; } = true;
    public bool LogFailedRequests { get; set; } = true;
  }
}
