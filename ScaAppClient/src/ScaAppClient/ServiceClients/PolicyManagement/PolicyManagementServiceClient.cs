/*
 * Fetches policy evaluation results for a scan from the policy management service at the server
 * URL plus "/policy-management". Each call takes a fresh REST client state from the shared rest
 * client service, attaches the scan id as a query parameter through a request adapter, and sends a
 * GET to policy-evaluation.
 */
using System;
using System.Collections.Generic;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using System.Linq;
using System.Threading.Tasks;


namespace ScaAppClient.ServiceClients.PolicyManagement
{
    public class PolicyManagementServiceClient : IPolicyManagementServiceClient
    {
        private readonly IRestClientService _restClientService;
        private readonly IExtendedLogger _logger;
        private readonly string _baseUrl;

        public PolicyManagementServiceClient(IScaAppClientConfiguration clientConfiguration, IRestClientService restClientService, IExtendedLogger logger)
        {
            _logger = logger;
            _restClientService = restClientService;
            _baseUrl = clientConfiguration.ServerUrl + "/policy-management";
        }

        public async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
        {
            IMicroserviceRestClientState restClient = await _restClientService.CreateRestClient();
            restClient
               .AddRestRequestAdapter(
                   request =>
                   {
                       // The scan id is sent under the name reportId, e.g. GET
                       // <serverUrl>/policy-management/policy-evaluation?reportId=<scanId>.
                       request.AddQueryParameter(
                           "reportId", scanId.ToString());

                   }
               );

            var result = await restClient.Get<List<PolicyDto>>(_baseUrl, $"policy-evaluation");

            // A null or empty body becomes a new empty list and is logged, so this method never
            // returns null.
            if (result.IsNullOrEmpty())
            {
                _logger.Info("No policies received from policy management service");
                return new List<PolicyDto>();
            }

            return result;
        }
    }
}
