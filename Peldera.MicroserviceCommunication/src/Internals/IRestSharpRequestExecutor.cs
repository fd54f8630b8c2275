/*
 * Contract for running a request on a client with retry options, a response success check and
 * switches for logging successes and failures.
 */
using System;
using System.Threading.Tasks;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
    public interface IRestSharpRequestExecutor
    {
        Task<T> Execute<T>(IRestClient client, IRestRequest request,MicroserviceRestRequestRetryOptions retryOptions, Func<IRestResponse, bool> successVerifier, bool logSuccess, bool logFailures);
    }
}
