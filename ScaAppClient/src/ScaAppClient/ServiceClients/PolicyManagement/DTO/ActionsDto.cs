/*
 * Policy actions returned with policy evaluation, holding one BreakBuild flag.
 */
namespace ScaAppClient.ServiceClients.PolicyManagement.DTO
{
    public class ActionsDto
    {
        public bool BreakBuild { get; set; }
    }
}
