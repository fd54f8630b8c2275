/*
 * Raised on a failing service response. For operation CreateProjectAsync with status 500, the
 * message has three lines: the operation name in quotes, then "(InternalServerError)", then
 * "Content:" followed by the body.
 */
using System;
using RestSharp;

namespace Peldera.ScaAppClient
{
    public sealed class UnexpectedScaAppResponseException : ScaAppClientException
	{
		public UnexpectedScaAppResponseException(string scaAppOperation, IRestResponse response) : base(
			string.Concat(
				$"Received an unexpected ScaApp response while attempting to perform \"{scaAppOperation}\"{Environment.NewLine}",
				$"({response.StatusCode}){Environment.NewLine}", "Content:" + response.Content), null)
		{
		}
	}
}
