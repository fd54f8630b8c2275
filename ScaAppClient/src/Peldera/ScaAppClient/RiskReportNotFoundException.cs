/*
 * Raised when no risk report exists for a scan; the message names the scan id and no inner
 * exception is attached.
 */
using System;

namespace Peldera.ScaAppClient
{
	public sealed class RiskReportNotFoundException : ScaAppClientException
	{
		public RiskReportNotFoundException(Guid scanId) : base($"A risk report was not found for scan {scanId}", null)
		{
		}
	}
}
