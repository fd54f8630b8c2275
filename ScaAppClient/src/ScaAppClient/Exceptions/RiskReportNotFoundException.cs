/*
 * Raised when a scan's risk report id cannot be parsed as a Guid; the message names the scan.
 */
using System;

namespace ScaAppClient.Exceptions
{
    public sealed class RiskReportNotFoundException : ScaAppClientException
    {
        public RiskReportNotFoundException(Guid scanId) : base($"A risk report was not found for scan {scanId}")
        {
        }
    }
}
