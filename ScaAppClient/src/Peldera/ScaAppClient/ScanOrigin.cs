namespace Peldera.ScaAppClient
{
  /// <summary>
  /// Serialized by name in CreateScanDto.
  /// </summary>
  public enum ScanOrigin
  {
    Zip,
    Github,
    Cli
  }
}
