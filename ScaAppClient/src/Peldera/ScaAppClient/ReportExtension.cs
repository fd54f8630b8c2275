/*
 * Export file formats; the name is sent as the format query value and selects the expected
 * response content type.
 */
namespace Peldera.ScaAppClient
{
  public enum ReportExtension
  {
    Json,
    Xml,
    Csv,
    Pdf
  }
}
