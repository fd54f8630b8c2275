/*
 * Declares an interface for reading named claim values and checking whether a token exists.
 */
namespace Peldera.MicroserviceCommunication.Mvc
{
    public interface IAuthorizationTokenAccessor
    {
        string GetClaimValue(string claimName);
        bool HasToken();
    }
}
