/*
 * Contract for one REST call built from a method, base URL, resource, body and options, yielding a
 * result of type T.
 */
using System.Threading.Tasks;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient
{
    public interface IMicroserviceRestClient : IMicroserviceRestClientStateProvider
    {
        Task<T> Execute<T>(Method method, string baseUrl, string resource, object body,
            MicroserviceRestRequestOptions options);
    }
}
