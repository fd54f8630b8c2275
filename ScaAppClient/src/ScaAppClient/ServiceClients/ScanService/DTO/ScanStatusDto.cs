/*
 * Status payload made of a name and a free-text message.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public sealed class ScanStatusDto
    {
        public string Name { get; set; }
        public string Message { get; set; }
    }
}
