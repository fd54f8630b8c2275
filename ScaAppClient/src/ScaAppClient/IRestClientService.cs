/*
 * Creates the HTTP clients that the service clients call through: a microservice REST client state
 * for typed requests, and a plain RestSharp client bound to a base address for raw responses such
 * as report export.
 */
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MicroserviceCommunication.ApiClient;
using RestSharp;
using RestSharp.Authenticators.OAuth;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.ScanService.DTO;
using JsonSerializer = RestSharp.Serialization.Json.JsonSerializer;

namespace ScaAppClient
{
    public interface IRestClientService
    {
        Task<IMicroserviceRestClientState> CreateRestClient();
        Task<RestClient> CreateHttpClient(string baseAddress);
    }
}
