using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.AccessControl
{
    /// <summary>
    /// Authentication against the access control server; AuthenticateAsync must complete before any
    /// header or token is requested.
    /// </summary>
    public interface IAccessControlClient
    {
        /// <summary>
        /// Authenticate using given <paramref name="accessControlCredentials"/>
        /// </summary>
        /// <param name="accessControlCredentials"></param>
        Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);

        /// <summary>
        /// Gets Authorization Header name and value
        /// </summary>
        /// <returns></returns>
        Task<(string name, string value)> GetAuthorizationHeaderAsync();

        /// <summary>
        /// Gets authorization token. Authenticate must be called before calling this function
        /// </summary>        
        Task<string> GetAuthorizationTokenAsync();
    }
}
