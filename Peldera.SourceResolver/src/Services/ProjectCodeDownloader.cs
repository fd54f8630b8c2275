/*
 * Fetches a project archive from a URL into a temporary file, unzips it into the project folder
 * and then deletes the temporary file. Download and extract errors are logged and rethrown to the
 * caller. A failure to delete the temporary file is only logged, so it does not replace the
 * outcome of the download and extract.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Services
{
    public sealed class ProjectCodeDownloader : IProjectCodeDownloader
    {
        private readonly IExtendedLogger _logger;
        
        public ProjectCodeDownloader(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public async Task DownloadAndExtractCode(Uri projectCodeUrl, string projectFolderPath)
        {
            string projectArchiveFilePath = string.Empty;
            try
            {
                // The path is assigned only after the download finishes, so the finally block sees
                // the temp file only for a completed download.
                projectArchiveFilePath = await DownloadProjectArchive(projectCodeUrl);
                ExtractProjectArchive(projectFolderPath, projectArchiveFilePath);
            }
            finally
            {
                try
                {
                    if (!projectFolderPath.IsNullOrWhitespace() && File.Exists(projectArchiveFilePath))
                        File.Delete(projectArchiveFilePath);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to delete the temporary project archive file from {projectArchiveFilePath}", ex);
                }
            }
        }
        
        private async Task<string> DownloadProjectArchive(Uri projectCodeUrl)
        {
            try
            {
                // GetTempFileName creates an empty file with a unique name, and the download then
                // writes over it.
                string tempFile = Path.GetTempFileName();
                using var client = new WebClient();
                await client.DownloadFileTaskAsync(projectCodeUrl, tempFile);

                return tempFile;
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to download the project from the supplied URL: {projectCodeUrl}", ex);
                throw;
            }
        }
        
        private void ExtractProjectArchive(string projectFolderPath, string projectArchiveFilePath)
        {
            try
            {
                // The folder is created if it is missing; ExtractToDirectory without an overwrite
                // flag throws if a file from the archive already exists there.
                if (!Directory.Exists(projectFolderPath))
                    Directory.CreateDirectory(projectFolderPath);
                    
                ZipFile.ExtractToDirectory(projectArchiveFilePath, projectFolderPath);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to extract the downloaded project archive file ({projectArchiveFilePath}) to the specified path: {projectFolderPath}", e);
                throw;
            }
        }
    }
}
