/*
 * Raised when the token request succeeds but the body has no usable Bearer access token; the raw
 * body goes into the message.
 */
using System;

namespace ScaAppClient.Exceptions
{
    public sealed class UnexpectedAuthenticationResponseException : ScaAppClientException
    {
        public UnexpectedAuthenticationResponseException(string response, Exception innerException = null)
            : base($"Received an unexpected response from the authentication server (Response: {response})", innerException)
        {
        }
    }
}
