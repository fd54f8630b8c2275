/*
 * Verb shortcuts that all end in Execute, which sends the call through the state's client with the
 * state's options. Overloads taking a full URL pass a null resource, so the whole address acts as
 * the base URL. The non-generic Post, Put, Patch and Delete first call IgnoreResponse and then run
 * the generic form with string, so the response body is discarded.
 */
using System.Threading.Tasks;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions
{
  public static class MicroserviceRestClientStateProviderHttpExecutionExtensions
  {
    public static Task<T> Get<T>(this IMicroserviceRestClientStateProvider stateProvider, string fullUrl)
    {
      // A null resource means nothing is appended to the URL.
      return stateProvider.Get<T>(fullUrl, null);
    }

    public static Task<T> Get<T>(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource)
    {
      return stateProvider.Execute<T>(Method.GET, baseUrl, resource);
    }

    public static Task Post(this IMicroserviceRestClientStateProvider stateProvider, string fullUrl, object body)
    {
      return stateProvider.Post(fullUrl, null, body);
    }

    public static Task Post(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource, object body)
    {
      // When called on a state object, IgnoreResponse adds its adapter to that state's options
      // permanently. Later calls through the same state will also discard response content.
      var stateProviderThatDiscardsResponseContent = stateProvider.IgnoreResponse();
      return stateProviderThatDiscardsResponseContent.Post<string>(baseUrl, resource, body);
    }

    public static Task<T> Post<T>(this IMicroserviceRestClientStateProvider stateProvider, string fullUrl, object body)
    {
      return stateProvider.Post<T>(fullUrl, null, body);
    }

    public static Task<T> Post<T>(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource, object body)
    {
      return stateProvider.Execute<T>(Method.POST, baseUrl, resource, body);
    }

    public static Task Put(this IMicroserviceRestClientStateProvider stateProvider, string fullUrl, object body)
    {
      return stateProvider.Put(fullUrl, null, body);
    }

    public static Task Put(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource, object body)
    {
      var stateProviderThatDiscardsResponseContent = stateProvider.IgnoreResponse();
      return stateProviderThatDiscardsResponseContent.Put<string>(baseUrl, resource, body);
    }

    public static Task<T> Put<T>(this IMicroserviceRestClientStateProvider stateProvider, string fullUrl, object body)
    {
      return stateProvider.Put<T>(fullUrl, null, body);
    }

    public static Task<T> Put<T>(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource, object body)
    {
      return stateProvider.Execute<T>(Method.PUT, baseUrl, resource, body);
    }

    /// <summary>
    /// resource defaults to null, as default for string, and body defaults to null, so Patch can be
    /// called with only a base URL.
    /// </summary>
    public static Task<T> Patch<T>(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource = default, object body = null)
    {
      return stateProvider.Execute<T>(Method.PATCH, baseUrl, resource, body);
    }

    public static Task Patch(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource = default, object body = null)
    {
      var stateProviderThatDiscardsResponseContent = stateProvider.IgnoreResponse();
      return stateProviderThatDiscardsResponseContent.Patch<string>(baseUrl, resource, body);
    }

    public static Task<T> Delete<T>(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource = default, object body = null)
    {
      return stateProvider.Execute<T>(Method.DELETE, baseUrl, resource, body);
    }

    public static Task Delete(this IMicroserviceRestClientStateProvider stateProvider, string baseUrl, string resource = default, object body = null)
    {
      var stateProviderThatDiscardsResponseContent = stateProvider.IgnoreResponse();
      return stateProviderThatDiscardsResponseContent.Delete<string>(baseUrl, resource, body);
    }

    public static Task<T> Execute<T>(this IMicroserviceRestClientStateProvider stateProvider, Method method, string baseUrl, string resource, object body = null)
    {
      // GetState is called twice here. On a state, both calls return the same instance. On a
      // MicroserviceRestClient, each call returns a new state, so the options passed are the
      // defaults.
      return stateProvider.GetState().MicroserviceRestClient.Execute<T>(method, baseUrl, resource, body, stateProvider.GetState().Options);
    }
  }
}
