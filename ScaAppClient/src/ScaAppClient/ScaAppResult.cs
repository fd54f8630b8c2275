/*
 * Holds the outcome of one scan. AnalyzeRiskAsync fills only the ids and status; the URL,
 * warnings, summary and policy evaluation are left unset there.
 */
using System;
using System.Collections.Generic;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaAppClient
{
    public sealed class ScaAppResult
    {
        public Guid RiskReportId { get; set; }
        public Guid ScanId { get; set; }
        public ScanStatusCode ScanStatusCode { get; set; }
        public string RiskReportUrl { get; set; }
        public IReadOnlyCollection<RiskReportWarningDto> RiskReportWarnings { get; set; }
        public RiskReportSummaryDto RiskReportSummary { get; set; }
        public IReadOnlyCollection<PolicyDto> PolicyEvaluation { get; set; }
    }
}
