/*
 * Adds a caller-supplied authorization header to a RestSharp request.
 */
using RestSharp;

namespace ScaAppClient
{
  public static class RestRequestExtensions
    {
        public static void AuthorizeRequest(this RestRequest restRequest, (string type, string token) authorizationHeader)
        {
            var (type, token) = authorizationHeader;

            // type becomes the header name and token its value.
            restRequest.AddHeader(type, token);
        }
    }
}
