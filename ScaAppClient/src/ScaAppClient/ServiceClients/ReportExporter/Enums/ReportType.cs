/*
 * Kinds of report; None is zero, so an unset value means none.
 */
namespace ScaAppClient.ServiceClients.ReportExporter.Enums
{
    public enum ReportType
    {
        None = 0,
        Risk
    }
}
