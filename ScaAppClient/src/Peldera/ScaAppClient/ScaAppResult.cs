/*
 * Result of a risk analysis: scan and risk report ids, the final scan status, and an optional
 * report URL, warnings, summary and policy evaluation.
 */
using System;
using System.Collections.Generic;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace Peldera.ScaAppClient
{
	public sealed class ScaAppResult
	{
		/// <summary>
		/// Holds Guid.Empty when the analysis did not end with the status Done.
		/// </summary>
		public Guid RiskReportId { get; set; }
		public Guid ScanId { get; set; }
		public ScanStatusCode ScanStatusCode { get; set; }
		public string RiskReportUrl { get; set; }
		public IReadOnlyCollection<RiskReportWarningDto> RiskReportWarnings { get; set; }
		public RiskReportSummaryDto RiskReportSummary { get; set; }
		public IReadOnlyCollection<PolicyDto> PolicyEvaluation { get; set; }
	}
}
