/*
 * Starts analysis of an existing scan by posting the resolver output and the SAST result to the
 * scan-runner service. Each call fetches a fresh authorization header, and an unsuccessful
 * response is raised as an exception carrying the operation name and the response.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;

namespace Peldera.ScaAppClient
{
  public sealed class ScanServiceClient : IScanServiceClient
  {
    private readonly IAccessControlClient _accessControlClient;
    private readonly RestClient _restClient;

    public ScanServiceClient(IScaAppClientConfiguration clientConfiguration, IAccessControlClient accessControlClient)
    {
      _accessControlClient = accessControlClient;
      _restClient = new RestClient($"{clientConfiguration.ServerUrl}/scan-runner/scans");
      // JSON bodies are serialized with Newtonsoft instead of RestSharp's default serializer.
      _restClient.UseNewtonsoftJson();
    }

    public async Task StartScanAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid scanId)
    {
      // Relative to the base URL, this posts to {ServerUrl}/scan-runner/scans/result.
      var restRequest = new RestRequest("result", Method.POST);
      restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());
      restRequest.AddHeader("cxorigin", "Sca Resolver");
      restRequest.AddJsonBody(new StartProjectScanDto(sourceResolverResult, sastResult, scanId));

      var restResponse = await _restClient.ExecuteAsync(restRequest);

      if (!restResponse.IsSuccessful)
      {
        throw new UnexpectedScaAppResponseException(
          nameof(StartScanAsync),
          restResponse);
      }
    }
  }
}
