/*
 * Request body for starting a scan, carrying the source resolver result, the SAST result as a raw
 * string, and the scan id. SastResultString has no setter, so only the constructor can set it.
 */
using System;
using Peldera.SourceResolver;

namespace Peldera.ScaAppClient
{
  public sealed class StartProjectScanDto
  {
    public StartProjectScanDto(
      SourceResolverResult sourceResolverResult,
      string sastResultString,
      Guid scanId)
    {
      SourceResolverResult = sourceResolverResult;
      SastResultString = sastResultString;
      ScanId = scanId;
    }

    public SourceResolverResult SourceResolverResult { get; set; }
    public Guid ScanId { get; set; }
    public string SastResultString { get; }
  }
}
