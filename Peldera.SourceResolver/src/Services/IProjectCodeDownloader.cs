/*
 * Downloads project code from a URL and extracts it into a folder asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Services
{
    public interface IProjectCodeDownloader
    {
        Task DownloadAndExtractCode(Uri projectCodeUrl, string projectFolderPath);
    }
}
