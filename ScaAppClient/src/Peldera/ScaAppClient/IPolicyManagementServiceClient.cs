/*
 * Contract for fetching the policies evaluated against a given scan, returned as a read-only
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace Peldera.ScaAppClient
{
  public interface IPolicyManagementServiceClient
  {
    Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);
  }
}
