/*
 * Talks to the risk-management REST service under the configured server URL: it creates scans,
 * uploads manifest files, reads scan status and risk report ids, summaries and warnings, and
 * exports reports as bytes. Every request first awaits a fresh authorization header from the
 * access-control client. Failures mostly surface as exceptions naming the operation; manifest
 * uploads are the exception, since they only log a warning and move on to the next file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;
using Newtonsoft.Json;
using RestSharp;
using ScaAppClient;

namespace Peldera.ScaAppClient
{
  public sealed class RiskManagementServiceClient : IRiskManagementServiceClient
  {
    private readonly IAccessControlClient _accessControlClient;
    private readonly IJsonFileParser _jsonFileParser;
    private readonly RestClient _restClient;

    /// <summary>
    /// Maps each export format to the Content-Type its response must carry; CSV exports are
    /// expected as a zip archive. A format missing here is rejected before any request is sent.
    /// </summary>
    private readonly Dictionary<ReportExtension, string> _contentTypes = new()
    {
        { ReportExtension.Json, "application/json" },
        { ReportExtension.Xml, "text/xml" },
        { ReportExtension.Csv, "application/zip" },
        { ReportExtension.Pdf, "application/pdf" }
    };

    public RiskManagementServiceClient(
      IScaAppClientConfiguration clientConfiguration,
      IAccessControlClient accessControlClient,
      IJsonFileParser jsonFileParser)
    {
      _accessControlClient = accessControlClient;
      _jsonFileParser = jsonFileParser;
      // Base URL for every request, so a resource such as "scans" resolves to
      // {ServerUrl}/risk-management/scans.
      _restClient = new RestClient($"{clientConfiguration.ServerUrl}/risk-management");
    }

    public async Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId)
    {
      var restRequest = new RestRequest($"riskReports/{riskReportId}/summary");
      restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());

      var response = await _restClient.ExecuteAsync(restRequest);
      // IsSuccessful requires a completed request with a 2xx status; anything else, network
      // failures included, becomes UnexpectedScaAppResponseException.
      if (response.IsSuccessful)
      {
        return _jsonFileParser.ParseString<RiskReportSummaryDto>(response.Content);
      }

      throw new UnexpectedScaAppResponseException(
        nameof(GetRiskReportSummaryAsync),
        response);
    }

    public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(
      Guid riskReportId)
    {
      var restRequest = new RestRequest($"riskReports/{riskReportId}/warnings");
      restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());

      var response = await _restClient.ExecuteAsync(restRequest);
      if (response.IsSuccessful)
      {
        return _jsonFileParser
          .ParseString<IReadOnlyCollection<RiskReportWarningDto>>(response.Content);
      }

      throw new UnexpectedScaAppResponseException(
        nameof(GetRiskReportWarningsAsync),
        response);
    }

    public async Task<Guid> CreateScanAsync(Guid projectId, ScanOrigin scanOrigin)
    {
      // Scan creation posts the project id and origin; the new scan id is read from the response
      // by ParseScanIdResponse.
      var restRequest = new RestRequest("scans", Method.POST);
      restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());
      restRequest.AddJsonBody(new CreateScanDto { ProjectId = projectId, ScanOrigin = scanOrigin });

      var restResponse = await _restClient.ExecuteAsync(restRequest);

      return ParseScanIdResponse(restResponse, nameof(CreateScanAsync));
    }

    public async Task<ScanStatusCode> GetScanStatusAsync(Guid scanId)
    {
      var restRequest = new RestRequest($"scans/{scanId}/status");
      restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());

      var response = await _restClient.ExecuteAsync(restRequest);

      // Both conditions must hold: a successful response and a Name that matches a ScanStatusCode
      // member exactly, e.g. "Done". Enum.TryParse is case-sensitive here, so "done" or an unknown
      // name such as "Queued" throws just as an HTTP failure does.
      if (response.IsSuccessful &&
          Enum.TryParse(JsonConvert.DeserializeObject<ScanStatusDto>(response.Content).Name, out ScanStatusCode riskReportStatusCode))
      {
        return riskReportStatusCode;
      }

      throw new UnexpectedScaAppResponseException(
        nameof(GetScanStatusAsync),
        response);
    }

    public async Task<Guid> GetRiskReportIdAsync(Guid scanId)
    {
      var restRequest = new RestRequest($"scans/{scanId}/RiskReportId");
      restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());

      var response = await _restClient.ExecuteAsync(restRequest);

      // The id arrives as a quoted JSON string, so the quotes are trimmed before Guid.TryParse;
      // content that does not parse raises RiskReportNotFoundException whatever the status code.
      if (Guid.TryParse(response.Content.Trim('"'), out var riskReportGuid))
      {
        return riskReportGuid;
      }

      throw new RiskReportNotFoundException(scanId);
    }

    public async Task<MemoryStream> ExportReportAsync(Guid scanId, ICollection<ReportContent> reportContents, ReportExtension reportExtension)
    {
      var restRequest = new RestRequest($"risk-reports/{scanId}/export");
      restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());
      // The format name is sent as is, e.g. format=Pdf, and each content kind adds a repeated
      // parameter, e.g. dataType[]=Packages&dataType[]=Licenses.
      restRequest.AddQueryParameter("format", reportExtension.ToString());

      foreach (var reportContent in reportContents)
      {
        restRequest.AddQueryParameter("dataType[]", reportContent.ToString());
      }

      // The expected content type is looked up before sending, so an unmapped format fails without
      // a network call.
      _contentTypes.TryGetValue(reportExtension, out var expectedContentType);

      if (string.IsNullOrEmpty(expectedContentType))
      {
        throw new ReportExporterException($"{reportExtension} does not have a content type defined");
      }

      var restResponse = await _restClient.ExecuteGetAsync(restRequest);

      // Only exactly 200 OK is accepted here, whereas the IsSuccessful checks in the other methods
      // accept any 2xx status.
      if (restResponse.StatusCode != System.Net.HttpStatusCode.OK)
      {
        throw new Exception(restResponse.ErrorMessage);
      }

      var responseContentType = restResponse.ContentType;

      // The comparison is an exact string match: a response typed "application/json;
      // charset=utf-8" does not equal "application/json" and is rejected.
      if (responseContentType != expectedContentType)
      {
        throw new ReportExporterException($"{responseContentType} does not match {reportExtension} expected content type {expectedContentType}");
      }

      // The raw response bytes are copied into a new stream that the caller then owns.
      var stream = new MemoryStream();
      await stream.WriteAsync(restResponse.RawBytes);
      return stream;
    }

    public async Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId)
    {
      // Files are uploaded one at a time in collection order; a failed upload is only logged
      // inside UploadManifestFileAsync and does not stop the remaining files.
      foreach (var manifestFile in manifestFiles)
      {
        await UploadManifestFileAsync(manifestFile, scanPath, scanId);
      }
    }

    private async Task UploadManifestFileAsync(FileStream manifestFile, string scanPath, Guid scanId)
    {
      var restRequest = new RestRequest($"manifests/{scanId}", Method.POST);
      restRequest.AuthorizeRequest(await _accessControlClient.GetAuthorizationHeaderAsync());

      // Path to manifest file. example: /documents/ScaAppClient/src/ScaAppClient/package.json
      var manifestFullPath = manifestFile.Name;

      // Path to manifest file relative to the scan location: example: /src/ScaAppClient/package.json
      var relativePath = Path.GetRelativePath(scanPath, manifestFullPath);

      // File - name. In this example - package.json
      var fileName = Path.GetFileName(manifestFullPath);

      // The multipart field "File" carries the bytes under the bare file name, while "Filepath"
      // carries the path relative to scanPath.
      restRequest.AddFile("File", await manifestFile.ToBytesAsync(), fileName);
      restRequest.AddParameter("Filepath", relativePath);

      var response = await _restClient.ExecuteAsync(restRequest);

      // Upload failures are logged rather than thrown, so the caller receives no error for a file
      // that failed.
      if (!response.IsSuccessful)
      {
        Logger.Warning("Failed Uploading manifest " +
                       $"manifestFullPath={manifestFullPath}, " +
                       $"ErrorMessage={response.ErrorMessage}, " +
                       $"{nameof(response.ResponseStatus)}={response.ResponseStatus}");
      }
    }

    /// <summary>
    /// Used by scan creation: a failed response throws with the given operation name; otherwise the
    /// ScanId from the JSON body is returned.
    /// </summary>
    private static Guid ParseScanIdResponse(IRestResponse response, string scaAppOperation)
    {
      if (!response.IsSuccessful)
      {
        throw new UnexpectedScaAppResponseException(scaAppOperation, response);
      }

      var scanDto = JsonConvert.DeserializeObject<ScanDto>(response.Content);
      return scanDto.ScanId;
    }

    /// <summary>
    /// Logger shared by the whole class, used for the manifest upload warning.
    /// </summary>
    private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();
  }
}
