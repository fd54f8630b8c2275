/*
 * Fetches policy evaluation results for a scan from the policy-management service.
 * GetPolicyEvaluationAsync first POSTs a request to evaluate the scan's policies and then GETs the
 * results. Each call obtains a fresh authorization header from the shared access-control client. A
 * failing status on either call throws UnexpectedScaAppResponseException, and a body that cannot
 * be parsed is logged and replaced by an empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using Newtonsoft.Json;
using RestSharp;

namespace Peldera.ScaAppClient
{
	public class PolicyManagementServiceClient : IPolicyManagementServiceClient
    {
        private readonly IAccessControlClient _accessControlClient;
        private readonly RestClient _restClient;
        
		private static readonly Logging.Abstractions.Interfaces.IExtendedLogger Logger =
            Logging.Logger.LogManager.GetCurrentClassLogger();

		public PolicyManagementServiceClient(IScaAppClientConfiguration clientConfiguration,
			IAccessControlClient accessControlClient)
		{

			_accessControlClient = accessControlClient;
			_restClient = new RestClient($"{clientConfiguration.ServerUrl}/policy-management/");
        }

		public async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
		{
			// The evaluation POST must succeed before results are read; if it throws, no GET is
			// sent.
			await EvaluatePoliciesAsync(scanId);

			var restRequest = new RestRequest("policy-evaluation");
			restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());

			// The scan id is sent as reportId in both calls: in the query string here and in the
			// JSON body of the POST.
			restRequest.AddQueryParameter("reportId", scanId.ToString());
			IRestResponse restResponse = await _restClient.ExecuteAsync(restRequest);

			if (!restResponse.IsSuccessful)
			{
				throw new UnexpectedScaAppResponseException(nameof(GetPolicyEvaluationAsync), restResponse);
			}

			// Any parse failure is logged at Info and answered with an empty list instead of an
			// exception.
			try
			{
				return JsonConvert.DeserializeObject<IReadOnlyCollection<PolicyDto>>(restResponse.Content);
			}
			catch (Exception)
			{
				Logger.Info("No policies received from policy management service");
				return new List<PolicyDto>();
			}
		}

		private async Task EvaluatePoliciesAsync(Guid scanId)
		{

            var restRequest = new RestRequest("policy-evaluation", Method.POST);
			restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());
			restRequest.AddJsonBody(new
			{
				reportId = scanId
			});

			IRestResponse restResponse = await _restClient.ExecuteAsync(restRequest);

			if (!restResponse.IsSuccessful)
			{
				throw new UnexpectedScaAppResponseException(nameof(EvaluatePoliciesAsync), restResponse);
            }

        }
	}
}
