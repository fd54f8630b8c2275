/*
 * Body for an upload-link request; ScanRunnerClient sends one config entry of type "sca".
 */
using System.Collections.Generic;

namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public class UploadLinkRequest
    {
        public IEnumerable<UploadConfig> Config { get; set; }
    }
    
    public class UploadConfig
    {
        public string Type { get; set; }
    }
}
