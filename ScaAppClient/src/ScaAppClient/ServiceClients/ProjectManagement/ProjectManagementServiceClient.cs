/*
 * Looks up and creates projects through the risk management service's projects endpoint. Lookup
 * sends the project name as a query parameter and returns null when no project is found; creation
 * posts the name and assigned teams and returns the new id. Both calls start from a fresh REST
 * client state taken from the shared rest client service.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.ProjectManagement.DTO;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

namespace ScaAppClient.ServiceClients.ProjectManagement
{
    public sealed class ProjectManagementServiceClient : IProjectManagementServiceClient
    {
        private readonly IRestClientService _restClientService;
        private readonly string _baseUrl;
        
        public ProjectManagementServiceClient(IScaAppClientConfiguration clientConfiguration, IRestClientService restClientService)
        {
            _restClientService = restClientService;
            _baseUrl = clientConfiguration.ServerUrl + "/risk-management/projects";
        }

        public async Task<Guid?> GetProjectIdAsync(string projectName)
        {
            IMicroserviceRestClientState restClient = await _restClientService.CreateRestClient();
            restClient
                .AddRestRequestAdapter(
                    request => 
                    {
                        request.AddQueryParameter(
                            "name", projectName);
                    });


            // NotFound is listed as an allowed status for this lookup; the check below treats a
            // missing or empty result as no project.
            ProjectDto result = await restClient.AllowStatusCodes(
                                HttpStatusCode.NotFound
                    ).Get<ProjectDto>(_baseUrl);
            
            // Both a null result and a Guid.Empty id map to null, e.g. a body without an id
            // deserializes to Guid.Empty and yields null.
            return result?.Id == Guid.Empty ? null : result?.Id;
        }

        public async Task<Guid> CreateProjectAsync(string projectName, IReadOnlyCollection<string> assignedTeams)
        {
            IMicroserviceRestClientState restClient = await _restClientService.CreateRestClient();
            
            var createProjectDto = new CreateProjectDto { Name = projectName, AssignedTeams = assignedTeams };
            // The created project's id is taken from the response body; no lookup is made first,
            // so finding an existing project is left to the caller.
            ProjectDto result = await restClient.Post<ProjectDto>(_baseUrl, createProjectDto);
            
            return result.Id;
        }

    }
}
