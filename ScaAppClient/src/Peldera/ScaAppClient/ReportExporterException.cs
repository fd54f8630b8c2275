/*
 * Exception that carries only a message; the risk report exporter logs it together with the
 * exception object and moves on to the next format.
 */
using System;

namespace Peldera.ScaAppClient
{
    public class ReportExporterException : Exception
    {
        public ReportExporterException(string message) : base(message)
        {
        }
    }
}
