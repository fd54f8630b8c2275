using System;

namespace Peldera.ScaAppClient
{
  public sealed class ScanDto
  {
    /// <summary>
    /// Read from the create-scan response body.
    /// </summary>
    public Guid ScanId { get; set; }
  }
}
