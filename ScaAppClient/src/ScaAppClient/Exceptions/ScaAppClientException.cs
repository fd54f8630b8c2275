/*
 * Common base for this client's errors, passing the message and optional inner exception on to
 * Exception.
 */
using System;

namespace ScaAppClient.Exceptions
{
    public class ScaAppClientException : Exception
    {
        public ScaAppClientException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
