using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.ProjectManagement
{
    /// <summary>
    /// Project Management client
    /// </summary>
    public interface IProjectManagementServiceClient
    {
        /// <summary>
        /// Attempts to retrieve the project ID for a project name
        /// </summary>
        /// <param name="projectName">The project name</param>
        /// <returns>The project's ID</returns>
        Task<Guid?> GetProjectIdAsync(string projectName);

        /// <summary>
        /// Creates a new system project
        /// </summary>
        /// <param name="projectName">The project name</param>
        /// <param name="assignedTeams">The teams assigned to the project</param>
        /// <returns>Project ID</returns>
        Task<Guid> CreateProjectAsync(string projectName, IReadOnlyCollection<string> assignedTeams);
    }
}
