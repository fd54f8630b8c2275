/*
 * Turns an unexpected ScaApp response into a ScaAppClientException whose message names the
 * attempted operation, then lists the status code, content, error message and response status line
 * by line.
 */
using System;
using RestSharp;

namespace ScaAppClient.Exceptions
{
    public sealed class UnexpectedScaAppResponseException : ScaAppClientException
    {
        /// <summary>
        /// The operation name appears in double quotes, and the response's ErrorException becomes
        /// the inner exception.
        /// </summary>
        public UnexpectedScaAppResponseException(string scaAppOperation, IRestResponse response)
            : base($"Received an unexpected ScaApp response while attempting to perform \"{scaAppOperation}\""
                   + Environment.NewLine
                   + $"StatusCode:({response.StatusCode}){Environment.NewLine}"
                   + $"Content:({response.Content}){Environment.NewLine}"
                   + $"ErrorMessage:({response.ErrorMessage}){Environment.NewLine}"
                   + $"ResponseStatus:({response.ResponseStatus}){Environment.NewLine}",
                   response.ErrorException)
        {
        }
    }
}
