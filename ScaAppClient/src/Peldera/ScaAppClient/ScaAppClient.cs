/*
 * Runs the SCA workflow by delegating to the access-control, project, scan, risk-management and
 * policy clients. Callers must authenticate first, because each service client takes its
 * authorization header from the shared access-control client. Several methods need an id returned
 * by an earlier one: CreateScanAsync needs a project id, uploads and analysis need a scan id, and
 * the summary and warnings need a risk report id. AnalyzeRiskAsync starts the scan, polls its
 * status, and fetches the risk report id once the scan is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver;

namespace Peldera.ScaAppClient
{
	public sealed class ScaAppClient : IScaAppClient
	{
		private readonly IScaAppClientConfiguration _scaAppConfiguration;
		private readonly IScanServiceClient _scanServiceClient;
		private readonly IAccessControlClient _accessControlClient;
		private readonly IProjectManagementServiceClient _projectManagementServiceClient;
		private readonly IRiskManagementServiceClient _riskManagementServiceClient;
		private readonly IPolicyManagementServiceClient _policyManagementServiceClient;

		public ScaAppClient(IScaAppClientConfiguration scaAppClientConfiguration, IScanServiceClient scanServiceClient,
			IAccessControlClient accessControlClient, IProjectManagementServiceClient projectManagementServiceClient,
			IRiskManagementServiceClient riskManagementServiceClient,
			IPolicyManagementServiceClient policyManagementServiceClient)
		{
			_scaAppConfiguration = scaAppClientConfiguration;
			_scanServiceClient = scanServiceClient;
			_accessControlClient = accessControlClient;
			_projectManagementServiceClient = projectManagementServiceClient;
			_riskManagementServiceClient = riskManagementServiceClient;
			_policyManagementServiceClient = policyManagementServiceClient;
		}

		public async Task AuthenticateAsync(AccessControlCredentials accessControlCredentials)
		{
			Ensure.NotNull(nameof(accessControlCredentials), accessControlCredentials);

			await _accessControlClient.AuthenticateAsync(accessControlCredentials);
		}

		public async Task<Guid> GetOrCreateProjectAsync(string projectName)
		{
			Ensure.NotNullOrWhitespace(nameof(projectName), projectName);

			Guid? projectId = await _projectManagementServiceClient.GetProjectIdAsync(projectName);

			// The lookup runs first, and a project is created with the configured ProjectTeams
			// only when it yields null; an existing project is returned without sending any teams.
			return projectId ?? await _projectManagementServiceClient.CreateProjectAsync(projectName, _scaAppConfiguration.ProjectTeams);
		}

		public async Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid scanId)
		{
			Ensure.NotNull(nameof(sourceResolverResult), sourceResolverResult);

			// The scan has to be started before polling begins; the scan id passed in identifies
			// it in both steps.
			await _scanServiceClient.StartScanAsync(sourceResolverResult, sastResult, scanId);

			ScanStatusCode scanStatus = await SampleRequestStateUntilFinishedAsync(scanId);

			// RiskReportId is fetched only when the status is Done; any other returned status
			// gives Guid.Empty. The RiskReportUrl, warnings, summary and policy fields are left
			// null here.
			var scaAppResult = new ScaAppResult
			{
				ScanId = scanId,
				ScanStatusCode = scanStatus,
				RiskReportId = scanStatus == ScanStatusCode.Done ? await GetRiskReportIdAsync(scanId) : Guid.Empty
			};

			return scaAppResult;
		}

		public async Task<Guid> CreateScanAsync(Guid projectId, ScanOrigin scanOrigin)
		{
			Ensure.NotNull(nameof(projectId), projectId);

			Guid scanId = await _riskManagementServiceClient.CreateScanAsync(projectId, scanOrigin);

			return scanId;
		}

		public async Task<ScanStatusCode> GetScanStatusAsync(Guid scanId)
		{
			Ensure.NotNull(nameof(scanId), scanId);

			ScanStatusCode scanStatusCode = await _riskManagementServiceClient.GetScanStatusAsync(scanId);

			return scanStatusCode;
		}

		private async Task<Guid> GetRiskReportIdAsync(Guid scanId)
		{
			Ensure.NotNull(nameof(scanId), scanId);

			Guid riskReportId = await _riskManagementServiceClient.GetRiskReportIdAsync(scanId);

			return riskReportId;
		}

		public async Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId)
		{
			Ensure.NotNull(nameof(riskReportId), riskReportId);

			return await _riskManagementServiceClient.GetRiskReportSummaryAsync(riskReportId);
		}

		public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId)
		{
			Ensure.NotNull(nameof(riskReportId), riskReportId);

			return await _riskManagementServiceClient.GetRiskReportWarningsAsync(riskReportId);
		}

		public async Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId)
		{
			Ensure.NotNull(nameof(scanId), scanId);
			Ensure.NotNull(nameof(manifestFiles), manifestFiles);
			Ensure.NotNull(nameof(scanPath), scanPath);

			// When IsNullOrEmpty holds for the collection, the method returns without calling the
			// service.
			if (manifestFiles.IsNullOrEmpty())
			{
				return;
			}

			await _riskManagementServiceClient.UploadManifestFilesAsync(manifestFiles, scanPath, scanId);
		}

		/// <summary>
		/// global:: is needed because inside this namespace the bare name ScaAppClient binds to
		/// this class rather than to the top-level ScaAppClient namespace.
		/// </summary>
		public async Task<IReadOnlyCollection<global::ScaAppClient.ServiceClients.PolicyManagement.DTO.PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
		{
			Ensure.NotNull(nameof(scanId), scanId);

			return await _policyManagementServiceClient.GetPolicyEvaluationAsync(scanId);
		}

		private async Task<ScanStatusCode> SampleRequestStateUntilFinishedAsync(Guid scanId)
		{
			// Passes five things to RunPeriodicUntilAsync: the status query, a delay of
			// ScanReportWaitForFinishDelayInSeconds, no cancellation token, a stop condition that
			// is true for Unknown or Done, and ScanReportMaxRetires as the retry limit.
			return await Infra.TaskExtensions.RunPeriodicUntilAsync<ScanStatusCode>(
				async () =>
				{
					return await GetScanStatusAsync(scanId);
				},
				TimeSpan.FromSeconds(_scaAppConfiguration.ScanReportWaitForFinishDelayInSeconds),
				CancellationToken.None,
				status => status == ScanStatusCode.Unknown || status == ScanStatusCode.Done,
				_scaAppConfiguration.ScanReportMaxRetires);
		}
	}
}
