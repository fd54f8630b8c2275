/*
 * Scan status response, built through its JSON constructor so the read-only name and message are
 * filled from the payload.
 */
using Newtonsoft.Json;

namespace Peldera.ScaAppClient
{
  public sealed class ScanStatusDto
  {
    [JsonConstructor]
    public ScanStatusDto(string name, string message)
    {
      Name = name;
      Message = message;
    }

    public string Name { get; }
    public string Message { get; }
  }
}
