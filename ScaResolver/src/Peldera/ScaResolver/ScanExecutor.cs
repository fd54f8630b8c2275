/*
 * Runs one dependency scan end to end and gathers what ScaApp reports on it. ScanProjectAsync
 * authenticates when cloud analysis is on, then starts local source resolution and an optional
 * SAST scan side by side. With cloud analysis disabled, it only writes the evidence file and
 * returns Completed. Otherwise it gets or creates the project, opens a scan, uploads manifests and
 * submits the resolved dependencies with the SAST findings for risk analysis; on a Completed
 * result it also adds the report summary, warnings, link and policy evaluation. SAST problems
 * never stop the scan: they become an empty result.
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
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Newtonsoft.Json;
using ScaResolver;

namespace Peldera.ScaResolver
{
    public sealed class ScanExecutor
    {
        /// <summary>
        /// Authentication type sent with every SAST request built by
        /// CreateAndValidateSastScanRequest.
        /// </summary>
        private const string DefaultSastAuthenticationType = "password";
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
        private readonly IScaAppClient _scaAppClient;
        private readonly ISourceResolver _sourceResolver;
        private readonly ISastProxyProvider _sastProxy;

        public ScanExecutor(IScaAppClient scaAppClient, ISourceResolver sourceResolver, ISastProxyProvider sastProxy)
        {
            _scaAppClient = scaAppClient;
            _sourceResolver = sourceResolver;
            _sastProxy = sastProxy;
        }

        /// <summary>
        /// projectName, scanArguments and scaAppUrl are checked up front even when cloud analysis
        /// is disabled and they go unused. scanPath and the credentials are not checked here.
        /// </summary>
        public async Task<ScaAppResult> ScanProjectAsync(
            string projectName,
            string scanPath,
            ScanArguments scanArguments,
            AccessControlCredentials accessControlCredentials,
            string scaAppUrl,
            string saveEvidencePath,
            bool disableCloudAnalysis,
            bool noUploadManifest,
            SastScanArguments sastScanArguments)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            // Authentication happens only when credentials are given and cloud analysis is
            // enabled. Null credentials skip it without any error.
            if (accessControlCredentials != null && !disableCloudAnalysis)
            {
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);
            }

            // Neither task is awaited yet, so resolution and the SAST scan run while the project
            // and scan are being created in ScaApp.
            var sourceResolverResultTask = _sourceResolver.ScanProjectAsync(scanPath, scanArguments);

            // ScanSastScanAsync catches every exception itself, so awaiting this task later yields
            // a list rather than a fault.
            var sastScanTask = ScanSastScanAsync(sastScanArguments, scanPath);

            // Only the resolver result is awaited on this path. The evidence is written and a bare
            // Completed result comes back, with no project, scan or risk report.
            if (disableCloudAnalysis)
            {
                SaveEvidenceResults(await sourceResolverResultTask, saveEvidencePath);
                return new ScaAppResult
                {
                    ScanStatusCode = ScanStatusCode.Completed,
                };
            }

            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);
            var scanId = await _scaAppClient.CreateScanAsync(projectId, ScanOrigin.ScaResolver);

            var sourceResolverResult = await sourceResolverResultTask;
            var sastResult = await sastScanTask;

            // Written before the manifest upload and risk analysis, so the evidence file already
            // exists if one of those later calls throws.
            SaveEvidenceResults(sourceResolverResult, saveEvidencePath);

            if (!noUploadManifest)
            {
                await _scaAppClient.UploadManifestFilesAsync(GetManifestFiles(sourceResolverResult, scanPath), scanPath, scanId);
            }

            var scaAppResult = await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastResult, scanId);

            // Any other status is returned as ScaApp gave it, without summary, warnings, link or
            // policy evaluation.
            if (scaAppResult.ScanStatusCode != ScanStatusCode.Completed)
            {
                return scaAppResult;
            }

            scaAppResult.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(scaAppResult.RiskReportId);

            scaAppResult.RiskReportUrl =
                BuildRiskReportLink(scaAppUrl, projectId.ToString(), scaAppResult.RiskReportId.ToString());
            scaAppResult.PolicyEvaluation = await _scaAppClient.GetPolicyEvaluationAsync(scanId);
            return scaAppResult;
        }

        /// <summary>
        /// For base "X/", project "p1" and report "r9" this builds
        /// "X/#/projects/p1/reports/r9/packages/all". TrimEnd drops every trailing slash, so "X",
        /// "X/" and "X//" all give the same link.
        /// </summary>
        private static string BuildRiskReportLink(
            string scaAppUrl,
            string projectId,
            string riskReportId)
        {
            return scaAppUrl.TrimEnd('/') + "/#/projects/" + projectId + "/reports/" + riskReportId + "/packages/all";
        }

        /// <summary>
        /// Each PackageManagerFile is resolved against scanPath, and entries whose file is not on
        /// disk are dropped. ToList opens all remaining files read-only at once and hands the open
        /// streams to the caller.
        /// </summary>
        private static IReadOnlyCollection<FileStream> GetManifestFiles(SourceResolverResult sourceResolverResult, string scanPath)
        {
            return sourceResolverResult.DependencyResolutionResults
                .Where(resolutionResult => File.Exists(Path.Combine(scanPath, resolutionResult.PackageManagerFile)))
                .Select(resolutionResult =>
                    {
                        var fullPath = Path.Combine(scanPath, resolutionResult.PackageManagerFile);

                        Logger.Debug(
                            $"Manifest file relative path: {resolutionResult.PackageManagerFile}, scan path: {scanPath}, full path: {fullPath}");

                        return new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                    }).ToList();
        }

        /// <summary>
        /// A null or whitespace path means no evidence file is written. Otherwise the whole
        /// resolver result is serialized as JSON, replacing any existing file. Only a permissions
        /// failure is wrapped as InsufficientPermissions; other I/O errors propagate unchanged.
        /// </summary>
        private static void SaveEvidenceResults(SourceResolverResult sourceResolverResult, string saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                var directoryName = Path.GetDirectoryName(saveEvidencePath);
                // Missing parent folders are created first. GetDirectoryName returns null for a
                // root path and empty for a bare file name, so those cases skip creation.
                if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                using var reportFile = File.CreateText(saveEvidencePath);
                new JsonSerializer().Serialize(reportFile, sourceResolverResult);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException(
                    $"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}",
                    ErrorCodes.InsufficientPermissions, ex);
            }
        }

        /// <summary>
        /// Invalid settings, a null proxy result and any exception all become an empty list, so the
        /// caller always gets a collection to pass to risk analysis.
        /// </summary>
        private async Task<IReadOnlyCollection<SastQueryResults>> ScanSastScanAsync(SastScanArguments arguments, string scanPath)
        {
            try
            {
                if (!CreateAndValidateSastScanRequest(arguments, scanPath, out var scanRequest))
                {
                    Logger.Warning("Invalid SAST settings, sast scan skipped");
                    return new List<SastQueryResults>();
                }

                Logger.Debug("On prem mode enabled, running with local SAST server mode");
                var sastResult = await _sastProxy.RunSastProxyScanAsync(scanRequest).ConfigureAwait(false);

                return sastResult ?? new List<SastQueryResults>();
            }
            catch (Exception e)
            {
                Logger.Error("Unable to scan SAST scan", e);
                return new List<SastQueryResults>();
            }
        }

        /// <summary>
        /// Checks run in this order: user name, password, then project id or name, where either one
        /// is enough. The server URL is not checked. On false, scanRequest stays null. A null
        /// arguments object throws here, and ScanSastScanAsync catches it.
        /// </summary>
        private bool CreateAndValidateSastScanRequest(SastScanArguments arguments, string scanPath, out SastProxyScanRequest scanRequest)
        {
            scanRequest = null;
            if (string.IsNullOrEmpty(arguments.SastUserName))
            {
                Logger.Warning("Sast user name is empty");
                return false;
            }

            if (string.IsNullOrEmpty(arguments.SastPassword))
            {
                Logger.Warning("Sast password is empty");
                return false;
            }

            if (string.IsNullOrEmpty(arguments.SastProjectId) && string.IsNullOrEmpty(arguments.SastProjectName))
            {
                Logger.Warning("Sast project Id and project Name are empty");
                return false;
            }

            var serverSettings = new SastServerSettings(arguments.SastServer, arguments.SastUserName,
                new SastServerAuthenticationDetails(DefaultSastAuthenticationType, arguments.SastPassword), scanPath,
                arguments.SastProjectId, arguments.SastProjectName);

            scanRequest = new SastProxyScanRequest(serverSettings);
            return true;
        }
    }
}
