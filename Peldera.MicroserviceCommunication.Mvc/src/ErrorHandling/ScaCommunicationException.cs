/*
 * Exception that carries the HTTP status to answer with; DefaultErrorsResolver uses it as the
 * response status, e.g. HttpStatusCode.BadGateway becomes 502.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling
{
    [Serializable]
    public class ScaCommunicationException : Exception
    {
        /// <summary>
        /// Set by every public constructor and read-only, so the status is fixed when the exception
        /// is created.
        /// </summary>
        public HttpStatusCode StatusCode { get; }
        
        public ScaCommunicationException(HttpStatusCode statusCode) : base()
        {
            StatusCode = statusCode;
        }

        public ScaCommunicationException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public ScaCommunicationException(HttpStatusCode statusCode, string message, Exception inner) : base(message, inner)
        {
            StatusCode = statusCode;
        }

        protected ScaCommunicationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            info.AddValue(nameof(StatusCode), StatusCode);
        }
    }
}
