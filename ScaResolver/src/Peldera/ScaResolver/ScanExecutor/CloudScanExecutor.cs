/*
 * Runs a dependency scan and sends its result to the cloud service for risk analysis, with an
 * optional SAST scan started alongside it. ScanProjectAsync signs in, starts the SAST task,
 * resolves dependencies locally, then either only saves evidence (cloud analysis disabled) or
 * creates a project and scan, uploads manifests, asks for analysis and fills a completed result
 * with summary, warnings, report link and policy evaluation. UploadScanFromFileAsync follows the
 * same cloud steps but loads a saved resolver result from JSON instead of resolving.
 * ScanSastScanAsync never throws and yields an empty string on any failure.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SastCorrelationInfra;
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Newtonsoft.Json;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaResolver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.ScaResolver.ScanExecutors
{
    public sealed class CloudScanExecutor
    {
        /// <summary>
        /// Static so the static GetManifestFiles helper can log through it.
        /// </summary>
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        private readonly IScaAppClient _scaAppClient;
        private readonly ISourceResolver _sourceResolver;
        private readonly ISastProxyProvider _sastProxy;

        public CloudScanExecutor(IScaAppClient scaAppClient, ISourceResolver sourceResolver, ISastProxyProvider sastProxy)
        {
            _scaAppClient = scaAppClient;
            _sourceResolver = sourceResolver;
            _sastProxy = sastProxy;
        }

        /// <summary>
        /// Requires a non-blank project name and server URL and non-null scan arguments;
        /// scanArguments is changed in place, since its ScanId is set to the new cloud scan id.
        /// </summary>
        public async Task<ScaAppResult> ScanProjectAsync(string projectName, string scanPath, ScanArguments scanArguments, AccessControlCredentials accessControlCredentials, string scaAppUrl,
            string saveEvidencePath, bool disableCloudAnalysis, bool noUploadManifest, SastScanArguments sastScanArguments)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            // Sign-in happens only when credentials are given and cloud analysis is on; with null
            // credentials the client is used without signing in.
            if (accessControlCredentials != null && !disableCloudAnalysis)
            {
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);
            }

            // Started before resolution and not awaited here, so the SAST scan overlaps project
            // creation and dependency resolution.
            var sastScanTask = ScanSastScanAsync(sastScanArguments, scanPath);

            // Local-only mode: no project or scan is created and no analysis runs; the status is
            // reported as Completed whatever the resolver found.
            if (disableCloudAnalysis)
            {
                var sourceResolverResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments);

                SaveEvidenceResults(sourceResolverResult, saveEvidencePath);

                return new ScaAppResult { ScanStatusCode = ScanStatusCode.Completed };
            }
            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);

            var scanId = await _scaAppClient.CreateScanAsync(projectId, ScanOrigin.CommandLine);

            // Set before resolving so the resolver receives the id of the scan just created in the
            // cloud.
            scanArguments.ScanId = scanId;
            var sourceResolverResultTask = _sourceResolver.ScanProjectAsync(scanPath, scanArguments);

            var sourceResolverResult = await sourceResolverResultTask;
            // Never null: an invalid, skipped or failed SAST scan gives an empty string.
            var sastResult = await sastScanTask;

            // Evidence is written before any upload, so the file exists even if a later cloud call
            // throws.
            SaveEvidenceResults(sourceResolverResult, saveEvidencePath);

            if (!noUploadManifest)
            {
                // Manifest paths in the resolver result are resolved against scanPath; ones that
                // don't exist on disk are left out.
                await _scaAppClient.UploadManifestFilesAsync(GetManifestFiles(sourceResolverResult, scanPath), scanPath, scanId);
            }

            var result = await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastResult, scanId);
            // Any status other than Completed returns the analysis result as is, without summary,
            // warnings, link or policy evaluation.
            if (result.ScanStatusCode != ScanStatusCode.Completed)
            {
                return result;
            }

            result.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(result.RiskReportId);
            result.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(result.RiskReportId);

            // For example, a URL of "base/" with project 12 and report 34 gives
            // "base/#/projects/12/reports/34/packages/all".
            result.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), result.RiskReportId.ToString());
            result.PolicyEvaluation = await _scaAppClient.GetPolicyEvaluationAsync(scanId);

            return result;
        }

        /// <summary>
        /// Same cloud steps as ScanProjectAsync, but credentials are used whenever given, no
        /// evidence file is written and no local resolution runs.
        /// </summary>
        public async Task<ScaAppResult> UploadScanFromFileAsync(string projectName, string scaAppUrl, string manifestsPath, 
            string resolverResultPath, SastScanArguments sastScanArguments, AccessControlCredentials accessControlCredentials)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            if (accessControlCredentials != null)
            {
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);
            }

            // No source directory exists in this mode, so the SAST request gets an empty scan
            // path.
            var sastScanTask = ScanSastScanAsync(sastScanArguments, string.Empty);
            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);

            var scanId = await _scaAppClient.CreateScanAsync(projectId, ScanOrigin.CommandLine);
            // Read after the cloud scan is created, so a missing or unparsable file throws with
            // that scan already present.
            var sourceResolverResult = await GetPreviousSourceResolverResult(resolverResultPath);
            var sastResult = await sastScanTask;
            
            // Manifests are uploaded only when a manifests path is given; the file names recorded
            // in the saved result are resolved against it.
            if (!string.IsNullOrEmpty(manifestsPath))
            {
                await _scaAppClient.UploadManifestFilesAsync(GetManifestFiles(sourceResolverResult, manifestsPath), manifestsPath, scanId);
            }

            var result = await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastResult, scanId);
            if (result.ScanStatusCode != ScanStatusCode.Completed)
            {
                return result;
            }

            result.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(result.RiskReportId);
            result.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(result.RiskReportId);

            result.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), result.RiskReportId.ToString());
            result.PolicyEvaluation = await _scaAppClient.GetPolicyEvaluationAsync(scanId);

            return result;
        }

        /// <summary>
        /// Reads the whole file and deserializes it; content that deserializes to null, such as the
        /// JSON literal null, raises a ParsingError.
        /// </summary>
        private async Task<SourceResolverResult> GetPreviousSourceResolverResult(string resolverResultPath)
        {
            using (var streamReader = new StreamReader(resolverResultPath))
            {
                var sourceResolverResult = JsonConvert.DeserializeObject<SourceResolverResult>(await streamReader.ReadToEndAsync());
                if (sourceResolverResult == null)
                {
                    throw new ScanExecutionException("The resolver result provided is not in the correct format. Path to the provided file " + resolverResultPath,
                        ErrorCodes.ParsingError);
                }
                return sourceResolverResult;
            }
        }

        /// <summary>
        /// TrimEnd removes every trailing slash, so "base//" and "base" both give a single slash
        /// before "#".
        /// </summary>
        private static string BuildRiskReportLink(string scaAppUrl, string projectId, string riskReportId) => scaAppUrl.TrimEnd('/') + "/#/projects/" + projectId + "/reports/" + riskReportId + "/packages/all";

        /// <summary>
        /// Keeps only entries whose manifest file exists under scanPath and opens each one
        /// read-only; ToList opens all streams now rather than lazily during the upload.
        /// </summary>
        private static IReadOnlyCollection<FileStream> GetManifestFiles(SourceResolverResult sourceResolverResult, string scanPath)
        {
            return sourceResolverResult.DependencyResolutionResults
                .Where(resolutionResult => File.Exists(Path.Combine(scanPath, resolutionResult.PackageManagerFile)))
                .Select(resolutionResult =>
                {
                    var filePath = Path.Combine(scanPath, resolutionResult.PackageManagerFile);
                    Logger.Debug($"Manifest file relative path: {resolutionResult.PackageManagerFile}, scan path: {scanPath}, full path: {filePath}");
                    return new FileStream(filePath, FileMode.Open, FileAccess.Read);
                })
                .ToList();
        }

        /// <summary>
        /// A null or whitespace path writes nothing; an existing file at the path is overwritten.
        /// </summary>
        private static void SaveEvidenceResults(SourceResolverResult sourceResolverResult, string saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                // A bare file name such as "evidence.json" has an empty directory part, so nothing
                // is created and the file goes to the current directory.
                var directory = Path.GetDirectoryName(saveEvidencePath);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (var streamWriter = File.CreateText(saveEvidencePath))
                {
                    var jsonSerializer = new JsonSerializer();
                    jsonSerializer.Serialize(streamWriter, sourceResolverResult);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException($"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}", ErrorCodes.InsufficientPermissions, ex);
            }
        }

        /// <summary>
        /// Returns the SAST proxy result, or an empty string when settings are invalid, the proxy
        /// returns null or anything throws.
        /// </summary>
        private async Task<string> ScanSastScanAsync(SastScanArguments arguments, string scanPath)
        {
            try
            {
                if (CreateAndValidateSastScanRequest(arguments, scanPath, out var sastProxyRequest))
                {
                    Logger.Debug($"On prem mode enabled, running with local SAST server mode");
                    return await _sastProxy.RunSastProxyScanAsync(sastProxyRequest).ConfigureAwait(false) ?? string.Empty;
                }

                Logger.Warning($"Invalid SAST settings, sast scan skipped");
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to scan SAST scan", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Checks run in order: user name, password, then at least one of project id or project
        /// name; the server URL is not checked, and the request is built only when all pass.
        /// </summary>
        private bool CreateAndValidateSastScanRequest(SastScanArguments arguments, string scanPath, 
            out SastCorrelationInfra.Model.SastProxyScanRequest scanRequest)
        {
            scanRequest = null;
            if (string.IsNullOrEmpty(arguments.SastUserName))
            {
                Logger.Warning($"Sast user name is empty");
                return false;
            }

            if (string.IsNullOrEmpty(arguments.SastPassword))
            {
                Logger.Warning($"Sast password is empty");
                return false;
            }

            if (string.IsNullOrEmpty(arguments.SastProjectId) && string.IsNullOrEmpty(arguments.SastProjectName))
            {
                Logger.Warning($"Sast project Id and project Name are empty");
                return false;
            }

            scanRequest = new SastCorrelationInfra.Model.SastProxyScanRequest(
                new SastCorrelationInfra.Model.SastServerSettings(arguments.SastServer, arguments.SastUserName,
                    new SastCorrelationInfra.Model.SastServerAuthenticationDetails("password", arguments.SastPassword), scanPath, arguments.SastProjectId, arguments.SastProjectName));

            return true;
        }
    }
}
