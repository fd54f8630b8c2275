/*
 * Resolves dependencies locally with no cloud calls, writes the resolver result as JSON when an
 * output path is given, and reports Completed with the scan id taken from the result's metadata.
 */
using Peldera.Infra;
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.ScaResolver.ScanExecutors
{
    public sealed class OfflineScanExecutor
    {
        private readonly ISourceResolver _sourceResolver;

        public OfflineScanExecutor(ISourceResolver sourceResolver)
        {
            _sourceResolver = sourceResolver;
        }

        /// <summary>
        /// The returned scan id comes from the resolver result's ScanMetadata.ScanArguments, not
        /// from the service.
        /// </summary>
        public async Task<ScaAppResult> ScanProject(string scanPath, string outputFilePath, ScanArguments scanArguments)
        {
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            var result = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments);

            SaveEvidenceResults(result, outputFilePath);

            return new ScaAppResult()
            {
                ScanId =  result.ScanMetadata.ScanArguments.ScanId,
                ScanStatusCode = ScanStatusCode.Completed
            };
        }

        /// <summary>
        /// Blank path writes nothing; the parent directory is created when missing, an existing
        /// file is overwritten, and only permission errors are wrapped in ScanExecutionException.
        /// </summary>
        private static void SaveEvidenceResults(SourceResolverResult sourceResolverResult, string saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(saveEvidencePath);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (var streamWriter = File.CreateText(saveEvidencePath))
                {
                    var jsonSerializer = new JsonSerializer();
                    jsonSerializer.Serialize(streamWriter, sourceResolverResult);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException($"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}", ErrorCodes.InsufficientPermissions, ex);
            }
        }
    }
}
