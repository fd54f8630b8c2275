/*
 * Adds a (name, value) header tuple to a request, matching the shape that
 * GetAuthorizationHeaderAsync returns.
 */
using RestSharp;

namespace Peldera.ScaAppClient
{
	public static class RestRequestExtensions
	{
		public static void AuthorizeRequest(this RestRequest restRequest,
			(string headerName, string headerValue) authorizationHeader)
		{
			(string headerName, string headerValue) = authorizationHeader;
			restRequest.AddHeader(headerName, headerValue);
		}
	}
}
