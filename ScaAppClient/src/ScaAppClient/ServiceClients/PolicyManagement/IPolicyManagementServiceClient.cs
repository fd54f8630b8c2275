/*
 * Declares a client that asynchronously fetches a read-only collection of policy results for a
 * scan ID.
 */
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.PolicyManagement
{
    public interface IPolicyManagementServiceClient
    {
        Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);
    }
}
