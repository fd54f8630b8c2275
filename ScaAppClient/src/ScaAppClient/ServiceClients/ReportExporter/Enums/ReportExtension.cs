/*
 * Formats a report can be exported in; Json is zero, the default.
 */
namespace ScaAppClient.ServiceClients.ReportExporter.Enums
{
    public enum ReportExtension
    {
        Json = 0,
        Xml,
        Csv,
        Pdf
    }
}
