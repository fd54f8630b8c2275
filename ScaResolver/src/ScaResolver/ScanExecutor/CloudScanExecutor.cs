/*
 * Runs a dependency scan and sends it for cloud risk analysis. Online scans resolve sources
 * locally, while uploads reload a resolver result saved earlier as JSON. In both flows an optional
 * SAST scan starts first and overlaps with project lookup and resolution; its output then goes to
 * AnalyzeRiskAsync and manifests may be uploaded. When the scan ends as Done, the report summary,
 * warnings, a browser link and the policy evaluation are added to the result. SAST and policy
 * failures are logged and replaced by empty values, so they never stop the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.Model;
using Peldera.SourceResolver;
using Newtonsoft.Json;
using ScaAppClient;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaResolver.ScanExecutor
{
    public sealed class CloudScanExecutor
    {
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        private readonly ISastProxyProvider _sastProxy;
        private readonly IScaAppClient _scaAppClient;
        private readonly ISourceResolver _sourceResolver;

        public CloudScanExecutor(IScaAppClient scaAppClient, ISourceResolver sourceResolver, ISastProxyProvider sastProxy)
        {
            _scaAppClient = scaAppClient;
            _sourceResolver = sourceResolver;
            _sastProxy = sastProxy;
        }

        /// <summary>
        /// disableCloudAnalysis skips authentication, project creation and analysis: the local
        /// resolution is only saved to saveEvidencePath, and a Done result with no scan data is
        /// returned. noUploadManifest suppresses only the manifest upload.
        /// </summary>
        public async Task<ScaAppResult> ScanProjectAsync(string projectName, string scanPath, ScanArguments scanArguments, AccessControlCredentials accessControlCredentials, string scaAppUrl, string saveEvidencePath, bool disableCloudAnalysis, bool noUploadManifest, SastScanArguments sastScanArguments, string? version)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            if (accessControlCredentials != null && !disableCloudAnalysis)
            {
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);
            }

            // This task is started without awaiting, so the SAST scan runs alongside project
            // lookup and source resolution. It is awaited only just before analysis.
            var sastScanTask = ScanSastScanAsync(sastScanArguments, scanPath);

            if (disableCloudAnalysis)
            {
                SaveEvidenceResults(await _sourceResolver.ScanProjectAsync(scanPath, scanArguments), saveEvidencePath);

                return new ScaAppResult
                {
                    ScanStatusCode = ScanStatusCode.Done,
                };
            }

            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);

            var sourceResolverResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments);

            var sastScan = await sastScanTask;
            // Evidence is written before analysis, so the local result is on disk even if
            // AnalyzeRiskAsync throws.
            SaveEvidenceResults(sourceResolverResult, saveEvidencePath);

            var scaAppResult = await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastScan, projectId, version);

            var scanId = scaAppResult.ScanId;

            if (!noUploadManifest)
            {
                // The manifest upload comes before the status check, so it runs even when the scan
                // did not finish as Done.
                await _scaAppClient.UploadManifestFilesAsync(GetManifestFiles(sourceResolverResult, scanPath), scanPath, scanId);
            }

            // For any status other than Done, the result is returned without summary, warnings,
            // report link or policy data.
            if (scaAppResult.ScanStatusCode != ScanStatusCode.Done)
            {
                return scaAppResult;
            }

            scaAppResult.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), scaAppResult.RiskReportId.ToString());

            scaAppResult.PolicyEvaluation = await GetPolicyEvaluationAsync(scanId);

            return scaAppResult;
        }

        /// <summary>
        /// Follows the same flow as ScanProjectAsync, but the resolution is read from a JSON file
        /// instead of scanning sources. Authentication is skipped when no credentials are given,
        /// and manifests are uploaded only when manifestsPath is non-empty.
        /// </summary>
        public async Task<ScaAppResult> UploadScanFromFileAsync(string projectName, string scaAppUrl, string manifestsPath, string resolverResultPath, SastScanArguments sastScanArguments, AccessControlCredentials accessControlCredentials, string? version)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            if (accessControlCredentials != null)
            {
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);
            }
            
            // The SAST scan receives an empty scan path because no source folder is scanned in
            // this flow.
            var sastScanTask = ScanSastScanAsync(sastScanArguments, string.Empty);
           
            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);

            var sourceResolverResult = await GetPreviousSourceResolverResult(resolverResultPath);

            var sastScan = await sastScanTask;
            
            var scaAppResult = await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastScan, projectId, version);

            var scanId = scaAppResult.ScanId;

            if (!string.IsNullOrEmpty(manifestsPath))
            {
                // Manifest paths stored in the result are resolved relative to manifestsPath, and
                // GetManifestFiles skips entries whose files are missing there.
                await _scaAppClient.UploadManifestFilesAsync(GetManifestFiles(sourceResolverResult, manifestsPath), manifestsPath, scanId);
            }

            if (scaAppResult.ScanStatusCode != ScanStatusCode.Done)
            {
                return scaAppResult;
            }

            scaAppResult.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), scaAppResult.RiskReportId.ToString());

            scaAppResult.PolicyEvaluation = await GetPolicyEvaluationAsync(scanId);

            return scaAppResult;
        }

        /// <summary>
        /// Reads the whole file and deserializes it with Newtonsoft.Json. Content that yields null,
        /// such as the JSON literal null, becomes a ScanExecutionException with ParsingError;
        /// malformed JSON fails inside the deserializer itself.
        /// </summary>
        private async Task<SourceResolverResult> GetPreviousSourceResolverResult(string resolverResultPath)
        {
            using (var sr = new StreamReader(resolverResultPath))
            {
                var resolverResult = JsonConvert.DeserializeObject<SourceResolverResult>(await sr.ReadToEndAsync());
                if (resolverResult == null)
                {
                    throw new ScanExecutionException($"The resolver result provided is not in the correct format. Path to the provided file {resolverResultPath}", ErrorCodes.ParsingError);
                }

                return resolverResult;
            }
        }

        private static string BuildRiskReportLink(string scaAppUrl, string projectId, string riskReportId)
        {
            // TrimEnd keeps a base URL ending in '/' from producing a double slash. For example,
            // project P and report R give "<base>/#/projects/P/reports/R/packages/all".
            return $"{scaAppUrl.TrimEnd('/')}/#/projects/{projectId}/reports/{riskReportId}/packages/all"; // /#/ is for HashLocationStrategy
        }

        /// <summary>
        /// PackageManagerFile is treated as relative to scanPath, and only files that exist are
        /// opened, each as a read-only FileStream. ToList opens all of them before the list reaches
        /// the upload call.
        /// </summary>
        private static IReadOnlyCollection<FileStream> GetManifestFiles(SourceResolverResult sourceResolverResult, string scanPath)
        {
            return sourceResolverResult.DependencyResolutionResults
                .Where(resolutionResult => File.Exists(Path.Combine(scanPath, resolutionResult.PackageManagerFile)))
                .Select(resolutionResult =>
                {
                    var fullPath = Path.Combine(scanPath, resolutionResult.PackageManagerFile);
                    Logger.Debug($"Manifest file relative path: {resolutionResult.PackageManagerFile}, scan path: {scanPath}, full path: {fullPath}");
                    return new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                })
                .ToList();
        }

        /// <summary>
        /// Nothing is written when the path is null or whitespace. Otherwise the file is created or
        /// overwritten; only UnauthorizedAccessException is converted into a ScanExecutionException
        /// with InsufficientPermissions, and other IO errors propagate.
        /// </summary>
        private static void SaveEvidenceResults(SourceResolverResult? sourceResolverResult, string? saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                var folderName = Path.GetDirectoryName(saveEvidencePath);

                // A bare file name has an empty directory part: the file goes to the working
                // directory and no folder is created.
                if (!string.IsNullOrEmpty(folderName) && !Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
                
                using (StreamWriter file = File.CreateText(saveEvidencePath))
                {
                    var serializer = new JsonSerializer();
                    serializer.Serialize(file, sourceResolverResult);
                }

            }
            catch (UnauthorizedAccessException e)
            {
                throw new ScanExecutionException($"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}", ErrorCodes.InsufficientPermissions, e);
            }
        }

        /// <summary>
        /// This method never throws. Invalid settings, a null proxy result and any exception all
        /// end as an empty string, and that empty string is what analysis receives.
        /// </summary>
        private async Task<string> ScanSastScanAsync(SastScanArguments? arguments, string scanPath)
        {
            try
            {
                if (CreateAndValidateSastScanRequest(arguments, scanPath, out var scanRequest))
                {
                    Logger.Debug("On prem mode enabled, running with local SAST server mode");
                    return await _sastProxy.RunSastProxyScanAsync(scanRequest!).ConfigureAwait(false) ?? string.Empty;
                }
                else
                {
                    Logger.Warning("Invalid SAST settings, sast scan skipped");
                    return string.Empty;
                }
                
            }
            catch (Exception e)
            {
                Logger.Error("Unable to scan SAST scan", e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Requires a user name, a password, and at least one of project id or project name. The
        /// first missing item is logged and false is returned with scanRequest left null; the
        /// server value is passed on without a check.
        /// </summary>
        private bool CreateAndValidateSastScanRequest(SastScanArguments? arguments, string scanPath, out SastProxyScanRequest scanRequest)
        {
            scanRequest = null!;
                
            if (string.IsNullOrEmpty(arguments!.SastUserName))
            {
                Logger.Warning("Sast user name is empty");
                return false;
            }
                
            if (string.IsNullOrEmpty(arguments!.SastPassword))
            {
                Logger.Warning("Sast password is empty");
                return false;
            }
                
            if (string.IsNullOrEmpty(arguments!.SastProjectId) && string.IsNullOrEmpty(arguments!.SastProjectName))
            {
                Logger.Warning("Sast project Id and project Name are empty");
                return false;
            }

            // The credentials are always sent with the type "password".
            scanRequest = new SastProxyScanRequest(new SastServerSettings(arguments.SastServer,
                arguments.SastUserName, new SastServerAuthenticationDetails("password", arguments.SastPassword),
                scanPath, arguments.SastProjectId, arguments.SastProjectName));

            return true;
        }

        /// <summary>
        /// Any exception is logged as a warning and turned into an empty policy list.
        /// </summary>
        private async Task<IReadOnlyCollection<ScaAppClient.ServiceClients.PolicyManagement.DTO.PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
        {
            try
            {
                return await _scaAppClient.GetPolicyEvaluationAsync(scanId);
            }
            catch (Exception e) // Do not break scan if issues occurred with policy evaluation
            {
                Logger.Warning("There was a problem getting the policy evaluation.", e);
                return new List<ScaAppClient.ServiceClients.PolicyManagement.DTO.PolicyDto>();
            }
        }
    }
}
