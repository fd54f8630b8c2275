/*
 * Raised when the token endpoint answers with a non-success status; the enum name is printed, so
 * Unauthorized yields "(Code Unauthorized)".
 */
using System.Net;

namespace Peldera.ScaAppClient
{
	public sealed class AuthenticationFailedException : ScaAppClientException
	{
		public AuthenticationFailedException(HttpStatusCode statusCode, System.Exception innerException = null) : base(
			$"Failed to authenticate client with authentication server (Code {statusCode})", innerException)
		{
		}
	}
}
