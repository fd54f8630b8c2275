/*
 * Project returned by the project endpoints, holding its id and name.
 */
using System;

namespace ScaAppClient.ServiceClients.ProjectManagement.DTO
{
    public sealed class ProjectDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
