/*
 * Body posted to create a scan; the origin enum is written as its name, such as "Cli", not as its
 * number.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.ScaAppClient
{
  public sealed class CreateScanDto
  {
    public Guid ProjectId { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public ScanOrigin ScanOrigin { get; set; }
  }
}
