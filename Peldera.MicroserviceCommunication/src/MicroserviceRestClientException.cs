/*
 * An exception that keeps the RestSharp request and, if there is one, the response, so callers can
 * read the method, resource, response URI, status code and content after a failure.
 */
using System;
using System.Net;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient
{
  public class MicroserviceRestClientException : WebException
  {
    private readonly IRestRequest _restRequest;
    private readonly IRestResponse _restResponse;

    public Method? RequestMethod => _restRequest?.Method;

    public string RequestResource => _restRequest?.Resource;

    public Uri ResponseUri => _restResponse?.ResponseUri;

    public HttpStatusCode? ResponseStatusCode => _restResponse?.StatusCode;

    public string ResponseContent => _restResponse?.Content;

    public int Attempts => _restRequest.Attempts;

    public MicroserviceRestClientException(string message,
                                           Exception innerException,
                                           IRestRequest restRequest,
                                           IRestResponse restResponse = null)
      : base(message, innerException)
    {
      _restRequest = restRequest;
      // restResponse defaults to null; then ResponseUri, ResponseStatusCode and ResponseContent
      // all return null.
      _restResponse = restResponse;
    }
  }
}
