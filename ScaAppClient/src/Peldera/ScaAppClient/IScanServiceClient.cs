/*
 * Contract for starting analysis of a scan from source resolver output and a SAST result string.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver;

namespace Peldera.ScaAppClient
{
  public interface IScanServiceClient
  {
    Task StartScanAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid scanId);
  }
}
