/*
 * Decides whether a build should fail: true when any policy is violated and its actions ask to
 * break the build.
 */
using System.Collections.Generic;
using System.Linq;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace Peldera.ScaResolver
{
    public static class PolicyViolationCalculator
    {
        public static bool ShouldBreakBuild(IEnumerable<PolicyDto> policies)
        {
            return policies.Any(p => p.IsViolated && (p.Actions?.BreakBuild ?? false));
        }
    }
}
