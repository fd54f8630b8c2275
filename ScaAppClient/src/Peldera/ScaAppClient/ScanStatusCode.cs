namespace Peldera.ScaAppClient
{
  /// <summary>
  /// Parsed by exact name from the status response.
  /// </summary>
  public enum ScanStatusCode
  {
    Failed,
    Done,
    Scanning
  }
}
