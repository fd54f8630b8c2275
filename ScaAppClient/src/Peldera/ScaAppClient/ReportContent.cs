/*
 * Kinds of data an exported report can hold; each name is sent as a dataType[] query value.
 */
namespace Peldera.ScaAppClient
{
  public enum ReportContent
  {
    All,
    Packages,
    Vulnerabilities,
    Licenses
  }
}
