/*
 * Report kinds, with None as the zero default value and Risk as the other member.
 */
namespace Peldera.ScaAppClient
{
  public enum ReportType
  {
    None = 0,
    Risk,
  }
}
