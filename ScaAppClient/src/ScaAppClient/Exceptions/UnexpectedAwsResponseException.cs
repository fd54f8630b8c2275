/*
 * Turns an unexpected file-upload response into an exception whose message lists the status code,
 * content, error message and response status on separate lines.
 */
using System;
using RestSharp;

namespace ScaAppClient.Exceptions
{
    public sealed class UnexpectedAwsResponseException : Exception
    {
        /// <summary>
        /// The response's ErrorException becomes the inner exception, so any transport failure
        /// stays attached.
        /// </summary>
        public UnexpectedAwsResponseException(IRestResponse response)
            : base(
                "Received an unexpected response while attempting to perform the file upload "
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
