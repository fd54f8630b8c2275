/*
 * Holds login details for the password grant; username, password and tenant must each be
 * non-blank, and the first two are stored in a NetworkCredential and read back from it.
 */
using System.Net;
using Peldera.Infra;

namespace ScaAppClient.ServiceClients.AccessControl
{
    public sealed class AccessControlCredentials
    {
        public AccessControlCredentials(string username, string password, string tenant)
        {
            Ensure.NotNullOrWhitespace(nameof(username), username);
            Ensure.NotNullOrWhitespace(nameof(password), password);
            Ensure.NotNullOrWhitespace(nameof(tenant), tenant);

            _credentials = new NetworkCredential(username, password);
            Tenant = tenant;
        }

        private readonly NetworkCredential _credentials;

        public string Username => _credentials.UserName;
        public string Password => _credentials.Password;
        public string Tenant { get; }
    }
}
