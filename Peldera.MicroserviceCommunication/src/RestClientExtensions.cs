/*
 * Thin verb helpers on a raw RestSharp client that call ExecuteAsync directly, so none of the
 * options, retries or logging of MicroserviceRestClient apply.
 */
using System.Threading.Tasks;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient
{
  public static class RestClientExtensions
  {
    public static Task<IRestResponse<T>> Get<T>(this IRestClient restClient, string resource)
    {
      return restClient.Execute<T>(Method.GET, resource);
    }

    public static Task<IRestResponse<T>> Post<T>(this IRestClient restClient, string resource, object body)
    {
      return restClient.Execute<T>(Method.POST, resource, body);
    }

    public static Task<IRestResponse<T>> Put<T>(this IRestClient restClient, string resource, object body)
    {
      return restClient.Execute<T>(Method.PUT, resource, body);
    }

    public static Task<IRestResponse<T>> Delete<T>(this IRestClient restClient, string resource, object body = null)
    {
      return restClient.Execute<T>(Method.DELETE, resource, body);
    }

    public static Task<IRestResponse<T>> Patch<T>(this IRestClient restClient, string resource, object body = null)
    {
      return restClient.Execute<T>(Method.PATCH, resource, body);
    }

    private static Task<IRestResponse<T>> Execute<T>(this IRestClient restClient, Method method, string resource, object body = null)
    {
      // Requests use the JSON data format. A body is attached only when it is non-null, so a GET
      // or a body-less DELETE sends none.
      var request = new RestRequest(resource, method, DataFormat.Json);
      if (body != null)
      {
        request.AddJsonBody(body);
      }

      // The caller gets the RestSharp response back and checks its status itself.
      return restClient.ExecuteAsync<T>(request);
    }
  }
}
