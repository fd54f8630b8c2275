/*
 * Decides whether a risk summary breaches the configured severity threshold by checking high, then
 * medium, then low counts. A nonzero count trips the check only when the threshold is at or below
 * that level in SeverityThreshold's order. A null summary never trips it, so the process keeps its
 * exit code.
 */
using ScaAppClient.ServiceClients.RiskReport.DTO;

namespace ScaResolver
{
    public static class ScanRiskCalculator
    {
        public static bool IsThresholdExceeded(
            RiskReportSummaryDto riskReportSummary, 
            SeverityThreshold severityThreshold)
        {
            if (riskReportSummary == null)
            {
                return false;
            }

            if (riskReportSummary.HighVulnerabilityCount > 0 &&
                severityThreshold <= SeverityThreshold.High)
            {
                return true;
            }

            if (riskReportSummary.MediumVulnerabilityCount > 0 && 
                severityThreshold <= SeverityThreshold.Medium)
            {
                return true;
            }

            if (riskReportSummary.LowVulnerabilityCount > 0 && 
                severityThreshold <= SeverityThreshold.Low)
            {
                return true;
            }

            return false;
        }
    }
}
