/*
 * Holds the username, password and tenant for the password grant, with username and password kept
 * inside a NetworkCredential.
 */
using System.Net;
using Peldera.Infra;

namespace Peldera.ScaAppClient
{
	public sealed class AccessControlCredentials
	{
		private readonly NetworkCredential _credentials;

		public string Username => _credentials.UserName;
		public string Password => _credentials.Password;
		public string Tenant { get; }

		public AccessControlCredentials(string username, string password, string tenant)
		{
			// Each value is checked with Ensure.NotNullOrWhitespace before anything is stored.
			Ensure.NotNullOrWhitespace(nameof(username), username);
			Ensure.NotNullOrWhitespace(nameof(password), password);
			Ensure.NotNullOrWhitespace(nameof(tenant), tenant);

			_credentials = new NetworkCredential(username, password);
			Tenant = tenant;
		}
	}
}
