/*
 * Raised when an export format has no expected content type or the response's content type does
 * not match it.
 */
using System;

namespace ScaAppClient.ServiceClients.ReportExporter.Exceptions
{
    public class ReportExporterException : Exception
    {
        public ReportExporterException(string message) : base(message)
        {
        }
    }
}
