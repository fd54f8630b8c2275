/*
 * Body and response of the scan-creation POST: the request names a project id, a type and the
 * upload URL; the response returns the scan id.
 */
using System;

namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public sealed class ScanCreationRequest
    {
        public ScanProject Project { get; set; }
    }

    public sealed class ScanProject
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public CodeSource Handler { get; set; }
    }

    public sealed class CodeSource
    {
        public string Url { get; set; }
    }

    public sealed class ScanResponse
    {
        public Guid Id { get; set; }
    }
}
