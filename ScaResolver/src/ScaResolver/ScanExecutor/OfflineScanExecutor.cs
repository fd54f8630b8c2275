/*
 * Resolves a project's dependencies locally with no server calls and optionally writes the
 * resolution to a JSON file. It then reports the scan as Done, using the scan id from the
 * resolver's own scan metadata.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Newtonsoft.Json;
using ScaAppClient;

namespace ScaResolver.ScanExecutor
{
    public sealed class OfflineScanExecutor
    {
        private readonly ISourceResolver _sourceResolver;

        public OfflineScanExecutor(ISourceResolver sourceResolver)
        {
            _sourceResolver = sourceResolver;
        }

        /// <summary>
        /// When outputFilePath is null or whitespace, nothing is saved. The returned result carries
        /// only the scan id and the Done status.
        /// </summary>
        public async Task<ScaAppResult> ScanProject(string scanPath, string? outputFilePath, ScanArguments scanArguments)
        {
            Ensure.NotNull(nameof(scanArguments), scanArguments);

            var sourceResolverResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments);

            SaveEvidenceResults(sourceResolverResult, outputFilePath);
            
            // The scan id is read from the resolver result's metadata, not from the scanArguments
            // passed in.
            return new ScaAppResult
            {
                ScanId = sourceResolverResult.ScanMetadata.ScanArguments.ScanId,
                ScanStatusCode = ScanStatusCode.Done
            };
        }

        /// <summary>
        /// Creates any missing parent folder, then creates or overwrites the file with
        /// Newtonsoft.Json output. Only permission errors are rewrapped as ScanExecutionException
        /// with InsufficientPermissions; other IO errors propagate unchanged.
        /// </summary>
        private static void SaveEvidenceResults(SourceResolverResult? sourceResolverResult, string? saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                var folderName = Path.GetDirectoryName(saveEvidencePath);

                // An empty directory part, from a bare file name, means the current directory and
                // is skipped before the Exists check.
                if (!string.IsNullOrEmpty(folderName) && !Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
                
                using (StreamWriter file = File.CreateText(saveEvidencePath))
                {
                    var serializer = new JsonSerializer();
                    serializer.Serialize(file, sourceResolverResult);
                }

            }
            catch (UnauthorizedAccessException e)
            {
                throw new ScanExecutionException($"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}", ErrorCodes.InsufficientPermissions, e);
            }
        }
    }
}
