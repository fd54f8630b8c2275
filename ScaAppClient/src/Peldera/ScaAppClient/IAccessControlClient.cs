/*
 * Contract for authenticating with credentials and later supplying the string pair each request is
 * authorized with.
 */
using System.Threading.Tasks;

namespace Peldera.ScaAppClient
{
  public interface IAccessControlClient
  {
    Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);
    Task<(string, string)> GetAuthorizationHeaderAsync();
  }
}
