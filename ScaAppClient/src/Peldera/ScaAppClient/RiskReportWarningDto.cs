/*
 * One warning from a risk report: its code and the files it affects.
 */
using System.Collections.Generic;

namespace Peldera.ScaAppClient
{
    public sealed class RiskReportWarningDto
    {
        public string WarningCode { get; set; }
        public IReadOnlyCollection<string> AffectedFiles { get; set; }
    }
}
