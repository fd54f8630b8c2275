using System;
using System.Net;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// A SAST server request failed: the server answered with an error or could not be reached.
    /// </summary>
    public class SastServerException : Exception
    {
        public SastServerException(string message, HttpStatusCode? statusCode, bool isTransient, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            IsTransient = isTransient;
        }

        /// <summary>
        /// The status the server answered with; null when no answer came.
        /// </summary>
        public HttpStatusCode? StatusCode { get; }

        /// <summary>
        /// True when the same request may succeed later (no answer, timeout, 5xx, 408, 429).
        /// </summary>
        public bool IsTransient { get; }
    }

    /// <summary>
    /// The SAST server refused the login or the token.
    /// </summary>
    public sealed class SastAuthenticationException : SastServerException
    {
        public SastAuthenticationException(string message, HttpStatusCode? statusCode)
            : base(message, statusCode, false)
        {
        }
    }
}
