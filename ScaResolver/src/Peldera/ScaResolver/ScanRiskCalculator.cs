/*
 * Decides whether a risk summary breaks the severity threshold. A null summary never does.
 * Otherwise the high, medium and low counts are checked in that order, and any severity with at
 * least one vulnerability trips the threshold when the threshold's enum value is at or below that
 * severity's member.
 */
using Peldera.ScaAppClient;

namespace Peldera.ScaResolver
{
    public static class ScanRiskCalculator
    {
        public static bool IsThresholdExceeded(RiskReportSummaryDto riskReportSummary,
            SeverityThreshold severityThreshold)
        {
            if (riskReportSummary == null)
            {
                return false;
            }

            if (riskReportSummary.HighVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.High)
            {
                return true;
            }

            if (riskReportSummary.MediumVulnerabilityCount > 0 &&
                severityThreshold <= SeverityThreshold.Medium)
            {
                return true;
            }

            if (riskReportSummary.LowVulnerabilityCount > 0 && severityThreshold <= SeverityThreshold.Low)
            {
                return true;
            }

            return false;
        }
    }
}
