/*
 * Scan request body for a project; Newtonsoft.Json writes ScanOrigin by enum name, not number.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public sealed class CreateScanDto
    {
        public Guid ProjectId { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public ScanOrigin ScanOrigin { get; set; }
    }
}
