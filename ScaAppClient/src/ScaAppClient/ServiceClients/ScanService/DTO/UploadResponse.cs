/*
 * Response to the upload-link request, carrying the URL to upload to.
 */
namespace ScaAppClient.ServiceClients.ScanService.DTO
{
    public class UploadResponse
    {
         public string Url { get; set; }
    }
}
