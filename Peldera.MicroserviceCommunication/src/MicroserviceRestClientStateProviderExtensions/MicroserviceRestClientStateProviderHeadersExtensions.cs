/*
 * Fluent helpers that decide which headers each request carries. The authentication helpers all
 * replace the single header factory on the options, so the last one called wins. AddHeaders and
 * UseContentType instead append request adapters, and these add up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions
{
  public static class MicroserviceRestClientStateProviderHeadersExtensions
  {
    public static IMicroserviceRestClientState UseContentType(this IMicroserviceRestClientStateProvider stateProvider, string contentTypeValue)
    {
      var state = stateProvider.GetState();
      return state.AddHeaders(new Dictionary<string, string>
      {
        ["Content-Type"] = contentTypeValue
      });
    }

    public static IMicroserviceRestClientState UseServiceAuthentication(this IMicroserviceRestClientStateProvider stateProvider)
    {
      var state = stateProvider.GetState();
      return state.SetAuthenticationHeadersFactory(x =>
      {
        // Service calls send the correlation headers plus an authentication type of Service, and
        // no tenant or user.
        var headers = x.CreateCorrelationHeaders();
        headers.Add(MicroserviceCommunicationHeaders.AuthenticationType, AuthenticationTypes.Service);
        return headers;
      });
    }

    public static IMicroserviceRestClientState UseUserAuthentication(this IMicroserviceRestClientStateProvider stateProvider, string tenantId, string userId, params string[] permissions)
    {
      var state = stateProvider.GetState();
      return state.SetAuthenticationHeadersFactory(x =>
      {
        var headers = x.CreateCorrelationHeaders();
        // Permissions are joined with commas, so "read" and "write" become "read,write"; an empty
        // array gives an empty string.
        headers.AddRange(new Dictionary<string, string>
        {
          [MicroserviceCommunicationHeaders.AuthenticationType] = AuthenticationTypes.User,
          [MicroserviceCommunicationHeaders.TenantId] = tenantId,
          [MicroserviceCommunicationHeaders.UserId] = userId,
          [MicroserviceCommunicationHeaders.Permissions] = string.Join(",", permissions)
        });

        return headers;
      });
    }

    public static IMicroserviceRestClientState UseAuthorization(this IMicroserviceRestClientStateProvider stateProvider, string accessToken)
    {
      var state = stateProvider.GetState();
      return state.SetAuthenticationHeadersFactory(x =>
      {
        var headers = x.CreateCorrelationHeaders();
        headers.AddRange(new Dictionary<string, string>
        {
          ["Authorization"] = $"Bearer {accessToken}"
        });

        return headers;
      });
    }

    public static IMicroserviceRestClientState UseCurrentContextHeaders(this IMicroserviceRestClientStateProvider stateProvider)
    {
      var state = stateProvider.GetState();
      // This is the same factory the options start with, so it restores the default after another
      // authentication helper has been used.
      return state.SetAuthenticationHeadersFactory(x => x.CreateAllHeaders());
    }
    
    public static IMicroserviceRestClientState SetAuthenticationHeadersFactory(this IMicroserviceRestClientStateProvider stateProvider, AuthenticationHeadersFactory authenticationHeadersFactory)
    {
      var state = stateProvider.GetState();
      state.Options.AuthenticationHeadersFactory = authenticationHeadersFactory;
      return state;
    }

    public static IMicroserviceRestClientState AddHeaders(this IMicroserviceRestClientStateProvider stateProvider, IDictionary<string, string> headers)
    {
      // A null or empty dictionary is rejected here rather than producing an adapter that does
      // nothing.
      Ensure.NotNullOrEmpty(nameof(headers), headers);

      // The lambda holds the dictionary itself and reads it only when a request is built.
      return stateProvider.GetState().AddRestRequestAdapter(restRequest => restRequest.AddHeaders(headers));
    }
  }
}
