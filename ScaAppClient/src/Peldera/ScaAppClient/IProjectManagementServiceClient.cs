/*
 * Contract for looking up a project id by name as a nullable Guid, and for creating a named
 * project assigned to a set of teams.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.ScaAppClient
{
  public interface IProjectManagementServiceClient
  {
    Task<Guid?> GetProjectIdAsync(string projectName);
    Task<Guid> CreateProjectAsync(string projectName, IReadOnlyCollection<string> assignedTeams);
  }
}
