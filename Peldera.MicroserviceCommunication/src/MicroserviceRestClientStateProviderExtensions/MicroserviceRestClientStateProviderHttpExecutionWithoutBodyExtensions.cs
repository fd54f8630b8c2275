using System.Threading.Tasks;

namespace Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions
{
    /// <summary>
    /// Calls that send no JSON body; a body, if any, is added by a request adapter.
    /// </summary>
    public static class MicroserviceRestClientStateProviderHttpExecutionWithoutBodyExtensions
    {
        /// <summary>
        /// A full URL is passed as the base URL with a null resource.
        /// </summary>
        public static Task<T> Put<T>(this IMicroserviceRestClientStateProvider stateProvider, string fullUrl)
        {
            return stateProvider.Put<T>(fullUrl, null, null);
        }
    }
}
