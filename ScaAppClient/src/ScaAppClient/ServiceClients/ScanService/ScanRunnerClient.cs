/*
 * Starts a server-side scan in three requests. First it asks the API for an upload URL. Then it
 * PUTs an in-memory zip of the serialized source resolver result and the SAST output to that URL.
 * Finally it POSTs a scan pointing at that upload and returns the new scan id. Each request uses a
 * fresh authorized client from the REST client service, and upload failures are logged and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.SourceResolver;
using Newtonsoft.Json;
using RestSharp;
using ScaAppClient.ServiceClients.ScanService.DTO;
using Peldera.MicroserviceCommunication.ApiClient.MicroserviceRestClientStateProviderExtensions;

namespace ScaAppClient.ServiceClients.ScanService
{
    public sealed class ScanRunnerClient : IScanRunnerClient
    {
        private readonly IRestClientService _restClientService;
        private readonly IExtendedLogger _logger;
        private readonly string _baseUrl;

        public ScanRunnerClient(IScaAppClientConfiguration clientConfiguration, IRestClientService restClientService,  IExtendedLogger logger)
        {
            _logger = logger;
            _restClientService = restClientService;
            // Both POSTs go to this /api base, while the upload PUT goes to the URL the server
            // returned.
            _baseUrl = $"{clientConfiguration.ServerUrl}/api";
        }

        public async Task<Guid> StartScanAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid projectId, string version)
        {
            // The upload has to finish before the scan is created, because the scan request names
            // uploadUrl as its source.
            var uploadUrl = await GetUploadUrl(version);
            await UploadResults(sourceResolverResult, sastResult, uploadUrl);
            var client = await _restClientService.CreateRestClient();
            // This origin header carries the resolver version passed in by the caller, and
            // GetUploadUrl sends the same header.
            client.AddHeaders(new Dictionary<string, string> {["cxorigin"] = $"Sca Resolver {version}"});
            var scanCreationRequest = new ScanCreationRequest
            {
                Project = new ScanProject
                {
                    Id = projectId.ToString(),
                    Type = "upload",
                    Handler = new CodeSource
                    {
                        Url = uploadUrl
                    }
                }
            };
            // Type "upload" together with Handler.Url tells the server to read the sources from
            // the uploaded archive.
            var scanResponse = await client.Post<ScanResponse>(_baseUrl, "scans", scanCreationRequest);
            return scanResponse.Id;
        }

        private async Task<string> GetUploadUrl(string version)
        {
            var client = await _restClientService.CreateRestClient();
            client.AddHeaders(new Dictionary<string, string> {["cxorigin"] = $"Sca Resolver {version}"});
            var request = new UploadLinkRequest
            {
                Config = new List<UploadConfig>
                {
                    new UploadConfig
                    {
                        Type = "sca"
                    }
                }
            };
            var response = await client.Post<UploadResponse>(_baseUrl, "uploads", request);
            return response.Url;
        }

        private async Task UploadResults(SourceResolverResult sourceResolverResult, string sastResult, string url)
        {
            try
            {
                // The archive is built fully in memory before upload, so memory use grows with the
                // size of the serialized result.
                var zipFileMemoryStream = CreateZipFile(CreateZipContent(sourceResolverResult, sastResult));
                var fileByteArray = await zipFileMemoryStream.ToBytesAsync();
                var client = await _restClientService.CreateRestClient();
                // The adapter sets the raw zip bytes as the request body, so the PUT sends the
                // archive itself rather than JSON.
                client.AddRestRequestAdapter(request =>
                {
                    request.AddParameter(string.Empty, fileByteArray, ParameterType.RequestBody);
                });
                // The string result is discarded, so only the success or failure of the PUT
                // matters.
                await client.Put<string>(url);
            }
            catch (Exception ex)
            {
                _logger.Error("There was an error uploading the results to the bucket.", ex);
                throw;
            }
        }

        private static Stream CreateZipFile(Dictionary<string, byte[]> filesToZip)
        {
            var memoryStream = new MemoryStream();
            var zipStream = new ZipOutputStream(memoryStream);

            foreach (var (fileName, fileContent) in filesToZip)
            {
                AddEntry(fileName, fileContent, zipStream);
            }

            // Finish writes the zip's closing directory without closing the memory stream.
            // Rewinding Position to 0 lets the caller read the archive from the start.
            zipStream.Finish();
            memoryStream.Flush();
            memoryStream.Position = 0;
            return memoryStream;
        }

        private static void AddEntry(string fileName, byte[] fileContent, ZipOutputStream zip)
        {
            // Null content gets no entry at all, rather than an empty one.
            if (fileContent == null)
            {
                return;
            }
            // Size is set from the byte count before writing, and the entry time is the local time
            // of zipping.
            var entry = new ZipEntry(fileName)
            {
                DateTime = DateTime.Now,
                Size = fileContent.Length,
            };
            zip.PutNextEntry(entry);
            zip.Write(fileContent, 0, fileContent.Length);
            zip.CloseEntry();
        }

        private static Dictionary<string, byte[]> CreateZipContent(SourceResolverResult sourceResolverResult, string sastResult)
        {
            // Both entries are UTF-8-encoded; a null SAST result is left out of the archive.
            return new Dictionary<string, byte[]>
            {
                [ScaResolver.ManifestFileName] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sourceResolverResult)),
                [".cxsca-sast-results.json"] = sastResult == null ? null : Encoding.UTF8.GetBytes(sastResult)
            };
        }
    }
}
