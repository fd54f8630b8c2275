/*
 * Raised when the token endpoint succeeds but its body lacks a usable bearer token; the raw body
 * is placed in the message.
 */
namespace Peldera.ScaAppClient
{
	public sealed class UnexpectedAuthenticationResponseException : ScaAppClientException
	{
		public UnexpectedAuthenticationResponseException(string response,
			System.Exception innerException = null) : base(
			$"Received an unexpected response from the authentication server (Response: {response})", innerException)
		{
		}
	}
}
