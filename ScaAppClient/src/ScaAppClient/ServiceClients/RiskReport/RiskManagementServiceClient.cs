/*
 * Talks to the risk management service at the server URL plus "/risk-management": summaries and
 * warnings by risk report id, scan status and the scan-to-report id mapping by scan id, report
 * export, and manifest upload. Most calls take a fresh microservice REST client state from the
 * shared rest client service and send typed GET or POST requests. Export instead uses a plain
 * RestSharp client so it can check the response content type against the requested format and
 * return the raw bytes. Manifest files are uploaded one at a time, and a rejected upload is logged
 * and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;
using RestSharp;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using Enum = System.Enum;
using ScaAppClient.ServiceClients.ReportExporter.Exceptions;
using ScaAppClient.ServiceClients.ScanService.DTO;

namespace ScaAppClient.ServiceClients.RiskReport
{
    public sealed class RiskManagementServiceClient : IRiskManagementServiceClient
    {
        private readonly IRestClientService _restClientService;
        private readonly IExtendedLogger _logger;
        private readonly string _baseUrl;
        /// <summary>
        /// Expected response content type for each export format; Csv exports arrive as a zip
        /// archive.
        /// </summary>
        private readonly Dictionary<ReportExtension, string> _contentTypes;

        public RiskManagementServiceClient(IScaAppClientConfiguration clientConfiguration, IRestClientService restClientService, IExtendedLogger logger)
        {
            _logger = logger;
            _baseUrl = clientConfiguration.ServerUrl + "/risk-management";

            _restClientService = restClientService;
            _contentTypes = new Dictionary<ReportExtension, string>
            {
                { ReportExtension.Json, "application/json" },
                { ReportExtension.Xml , "text/xml" },
                { ReportExtension.Csv, "application/zip" },
                { ReportExtension.Pdf , "application/pdf" }
            };
        }

        public async Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId)
        {
            IMicroserviceRestClientState restClient = await _restClientService.CreateRestClient();

            return await restClient.Get<RiskReportSummaryDto>(_baseUrl, $"riskReports/{riskReportId}/summary");
        }

        public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId)
        {
            IMicroserviceRestClientState restClient = await _restClientService.CreateRestClient();

            return await restClient.Get<List<RiskReportWarningDto>>(_baseUrl, $"riskReports/{riskReportId}/warnings");
        }

        public async Task<ScanStatusCode> GetScanStatusAsync(Guid scanId)
        {
            IMicroserviceRestClientState restClient = await _restClientService.CreateRestClient();

            var result = await restClient.Get<ScanStatusDto>(_baseUrl, $"scans/{scanId}/status");

            // A status name the enum does not recognise, or a null name, falls back to
            // default(ScanStatusCode), the enum's zero value.
            return Enum.TryParse(result.Name, out ScanStatusCode scanStatusCode) ? scanStatusCode : default(ScanStatusCode);
        }

        public async Task<Guid> GetRiskReportIdAsync(Guid scanId)
        {
            IMicroserviceRestClientState restClient = await _restClientService.CreateRestClient();

            // The id arrives as a JSON string, so surrounding double quotes are trimmed before
            // parsing, e.g. "\"<guid>\"" becomes <guid>; anything that still is not a Guid raises
            // RiskReportNotFoundException.
            string jsonGuid = await restClient.Get<string>(_baseUrl, $"scans/{scanId}/RiskReportId");

            if (!Guid.TryParse(jsonGuid.Trim('"'), out Guid riskReportId))
            {
                throw new RiskReportNotFoundException(scanId);
            }

            return riskReportId;
        }

        public async Task<MemoryStream> ExportReportAsync(Guid scanId, ICollection<ReportContent> reportContents, ReportExtension reportExtension)
        {
            // A plain RestSharp client is used here so the raw bytes and the content type of the
            // response are both available.
            RestClient restClient = await _restClientService.CreateHttpClient(_baseUrl);
            RestRequest restRequest = new RestRequest($"risk-reports/{scanId}/export");
            // The format goes as the enum name and each requested content as a repeated dataType[]
            // parameter, e.g. Pdf with two contents gives format=Pdf plus two dataType[] entries.
            restRequest.AddQueryParameter("format", reportExtension.ToString());

            foreach (var reportContent in reportContents)
            {
                restRequest.AddQueryParameter("dataType[]", reportContent.ToString());
            }

            // The content type check runs before the request, so a format without an entry fails
            // without any network call.
            _contentTypes.TryGetValue(reportExtension, out string expectedContentType);
            if (string.IsNullOrEmpty(expectedContentType))
            {
                throw new ReportExporterException($"{reportExtension} does not have a content type defined");
            }

            IRestResponse exportResponse = await restClient.ExecuteGetAsync(restRequest);
            // Any status other than 200, including other 2xx codes, throws a plain Exception
            // carrying RestSharp's error message.
            if (exportResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(exportResponse.ErrorMessage);
            }

            var actualContentType = exportResponse.ContentType;
            // The comparison is an exact string match, so a content type with extra parameters
            // does not match.
            if (actualContentType != expectedContentType)
            {
                throw new ReportExporterException($"{actualContentType} does not match {reportExtension} expected content type {expectedContentType}");
            }

            // After the write, the stream's position is at its end.
            var stream = new MemoryStream();
            await stream.WriteAsync(exportResponse.RawBytes);

            return stream;
        }

        public async Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId)
        {
            // Files are uploaded one after another in the collection's order; a rejected upload is
            // logged and the loop moves on.
            foreach (FileStream manifestFile in manifestFiles)
            {
                await UploadManifestFileAsync(manifestFile, scanPath, scanId);
            }
        }

        private async Task UploadManifestFileAsync(FileStream manifestFile, string scanPath, Guid scanId)
        {
            var manifestFullPath = manifestFile.Name;
            // The path relative to the scan root is sent as Filepath, e.g. scan path /src and
            // manifest /src/app/package.json give app/package.json, while the file part is named
            // package.json.
            var relativePath = Path.GetRelativePath(scanPath, manifestFullPath);
            var fileName = Path.GetFileName(manifestFullPath);
            // The file content is read first so the request adapter below can attach it as bytes.
            var file = await manifestFile.ToBytesAsync();

            IMicroserviceRestClientState restClient = await _restClientService
                .CreateRestClient();
            restClient
                .AddRestRequestAdapter
                (
                    (request) =>
                    {
                        request.AddFile(
                            "File", file, fileName);

                        request.AddParameter(
                            "Filepath", relativePath);
                    }
                );
            // Only MicroserviceRestClientException is caught and logged with its status code; any
            // other exception still reaches the caller and stops the remaining uploads.
            try
            {
                await restClient.Post<string>(_baseUrl, $"manifests/{scanId}", null);
            }
            catch (MicroserviceRestClientException ex)
            {
                _logger.Warning(
                   $"Failed Uploading manifest manifestFullPath={manifestFullPath}, Message={ex.Message}, {nameof(ex.ResponseStatusCode)}={ex.ResponseStatusCode}"
                );
            }
        }
    }
}
