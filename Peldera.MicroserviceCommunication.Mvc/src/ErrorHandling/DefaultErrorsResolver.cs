/*
 * Default mapping from an unhandled exception to the JSON error body, stamping the time, the
 * request id header, the path and a status chosen from the exception type.
 */
using System;
using System.Security.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling
{
    public class DefaultErrorsResolver : IErrorsResolver
    {
        public ErrorObject GetMatchingError(HttpContext context, Exception exception)
        {
            var statusCode = GetStatusCode(exception);

            return new ErrorObject
            {
                Timestamp = DateTime.UtcNow,
                RequestId = context.Request.Headers[MicroserviceCommunicationHeaders.RequestId],
                Path = context.Request.Path,
                Status = statusCode,
                Error = ReasonPhrases.GetReasonPhrase(statusCode),
                Message = exception.Message,
            };
        }

        private int GetStatusCode(Exception exception)
        {
            // The first matching arm wins, so ArgumentNullException falls under the
            // ArgumentException arm; a ScaCommunicationException with NotFound gives 404 with
            // reason "Not Found", and anything else is 500.
            return exception switch
            {
                AuthenticationException _ => 401,
                ArgumentException _ => 400,
                ScaCommunicationException communicationException => (int)communicationException.StatusCode,
                _ => 500,
            };
        }
    }
}
