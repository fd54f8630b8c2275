/*
 * One warning on a risk report: its code and the files it affects.
 */
using System.Collections.Generic;

namespace ScaAppClient.ServiceClients.RiskReport.DTO
{
    public sealed class RiskReportWarningDto
    {
        public string WarningCode { get; set; }
        public List<string> AffectedFiles { get; set; }
    }
}
