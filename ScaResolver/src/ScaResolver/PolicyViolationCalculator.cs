using System.Collections.Generic;
using System.Linq;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace ScaResolver
{
    /// <summary>
    /// Decides whether policy evaluation alone should fail the build.
    /// </summary>
    public static class PolicyViolationCalculator
    {
        /// <summary>
        /// True only if some policy is violated and its actions ask to break the build; null
        /// Actions, and no evaluation at all (a run without cloud analysis), count as no.
        /// </summary>
        public static bool ShouldBreakBuild(IEnumerable<PolicyDto> policies)
        {
            return policies?.Any(p => p.IsViolated && (p.Actions?.BreakBuild ?? false)) ?? false;
        }
    }
}
