/*
 * Looks up and creates projects through the risk-management projects endpoint, adding the shared
 * bearer header to every request. When the lookup fails, GetProjectIdAsync returns null instead of
 * throwing, which lets the caller fall back to CreateProjectAsync. CreateProjectAsync throws on
 * any failing status.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;

namespace Peldera.ScaAppClient
{
	public sealed class ProjectManagementServiceClient : IProjectManagementServiceClient
	{
		private readonly IAccessControlClient _accessControlClient;
		private readonly RestClient _restClient;

		public ProjectManagementServiceClient(IScaAppClientConfiguration clientConfiguration,
			IAccessControlClient accessControlClient)
		{
			_accessControlClient = accessControlClient;
			_restClient = new RestClient($"{clientConfiguration.ServerUrl}/risk-management/projects");
		}

		public async Task<Guid?> GetProjectIdAsync(string projectName)
		{
			var restRequest = new RestRequest();
			restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());
			// The name goes in the query string, and a successful reply is read as a single
			// project rather than a list.
			restRequest.AddQueryParameter("name", projectName);

			IRestResponse restResponse = await _restClient.ExecuteAsync(restRequest);

			// Any non-success status, whether a not-found reply or a server error, maps to null.
			if (restResponse.IsSuccessful)
			{
				ProjectDto project = JsonConvert.DeserializeObject<ProjectDto>(restResponse.Content);
				return project.Id;
			}

			return null;
		}

		public async Task<Guid> CreateProjectAsync(string projectName,
			IReadOnlyCollection<string> assignedTeams)
		{
			var restRequest = new RestRequest(Method.POST);
			restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());

			var createProjectDto = new CreateProjectDto
			{
				Name = projectName,
				AssignedTeams = assignedTeams
			};

			// The body is serialized from CreateProjectDto, so it carries Name and AssignedTeams.
			restRequest.AddJsonBody(createProjectDto);

			IRestResponse restResponse = await _restClient.ExecuteAsync(restRequest);

			if (restResponse.IsSuccessful)
			{
				ProjectDto project = JsonConvert.DeserializeObject<ProjectDto>(restResponse.Content);
				return project.Id;
			}

			throw new UnexpectedScaAppResponseException(nameof(CreateProjectAsync), restResponse);
		}
	}
}
