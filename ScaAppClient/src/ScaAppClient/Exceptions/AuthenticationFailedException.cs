/*
 * Signals that the token request to the authentication server failed, putting the returned HTTP
 * status code into the message.
 */
using System;
using System.Net;

namespace ScaAppClient.Exceptions
{
    public sealed class AuthenticationFailedException : ScaAppClientException
    {
        public AuthenticationFailedException(HttpStatusCode statusCode, Exception innerException = null)
            : base($"Failed to authenticate client with authentication server (Code {statusCode})", innerException)
        {
        }
    }
}
