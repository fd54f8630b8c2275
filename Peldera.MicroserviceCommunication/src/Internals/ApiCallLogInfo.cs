/*
 * Captures one REST call as flat values for logging: HTTP method, full URL and request id from the
 * request, plus status code, error message, exception, content length, attempt number and duration
 * when a response is given. The longer constructor chains to the request-only one and then adds
 * the response fields. GetSummary joins method, URL, status and duration into one line.
 */
using System;
using System.Linq;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals
{
  public class ApiCallLogInfo
  {
    private readonly Exception _responseException;

    public ApiCallLogInfo(IRestClient client, IRestRequest request)
    {
      if (request is null)
      {
        // With a null request every property keeps its default (null strings, zero numbers), and
        // no request id is made.
        return;
      }

      RequestMethod = request.Method.ToString();
      RequestId = ExtractRequestId(client, request);

      if (client != null)
      {
        // The URL is only filled in when a client is present, because BuildUri combines the
        // client's base URL with the request's resource.
        RequestUrl = client.BuildUri(request).ToString();
      }
    }

    public ApiCallLogInfo(IRestClient client, IRestRequest request, IRestResponse response, int attempt, long durationMilliseconds)
      : this(client, request)
    {
      if (response != null)
      {
        ResponseErrorMessage = response.ErrorMessage;
        // Cast to int so the summary prints the number, for example 404, rather than the enum name
        // NotFound.
        ResponseStatusCode = (int) response.StatusCode;
        _responseException = response.ErrorException;
        ResponseContentLength = response.ContentLength;
      }

      Attempt = attempt;
      DurationMilliseconds = durationMilliseconds;
    }

    public int Attempt { get; }
    public long DurationMilliseconds { get; }
    public string RequestId { get; }
    public string RequestMethod { get; }
    public string RequestUrl { get; }
    public string ResponseErrorMessage { get; }
    public string ResponseExceptionMessage => _responseException?.Message;
    public string ResponseExceptionStackTrace => _responseException?.StackTrace;
    public string ResponseException => _responseException?.ToString();
    public int ResponseStatusCode { get; }
    public long ResponseContentLength { get; }

    public string GetSummary()
    {
      return $"{RequestMethod} {RequestUrl} {ResponseStatusCode} {DurationMilliseconds}ms";
    }

    public Exception GetResponseException()
    {
      return _responseException;
    }

    /// <summary>
    /// The id is looked up first among the client's default parameters, then among the request's
    /// parameters, and a new GUID is used only when neither has it. Each instance built for a
    /// request without an id therefore gets a different GUID.
    /// </summary>
    private string ExtractRequestId(IRestClient client, IRestRequest request)
    {
      object requestId = client?.DefaultParameters?
        .FirstOrDefault(x => x.Name == MicroserviceCommunicationHeaders.RequestId)?
        .Value;

      if (requestId is null)
      {
        requestId = request.Parameters?
                      .FirstOrDefault(x => x.Name == MicroserviceCommunicationHeaders.RequestId)?
                      .Value ??
                    Guid.NewGuid();
      }

      return requestId.ToString();
    }
  }
}
