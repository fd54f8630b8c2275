/*
 * Writes and reads a manifest file path in the scan context under a key chosen by the caller.
 * Writing to a key replaces any value already stored there.
 */
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Pipeline.Common.Extensions
{
    public static class ScanContextExtensions
    {
        public static void AddManifestFile(this IScanContext context, string manifestFile, string contextKey) =>
            context.AddOrUpdateContextValue(
                contextKey,
                () => new PipelineContextValue<string>(manifestFile),
                _ => new PipelineContextValue<string>(manifestFile)
            );

        /// <summary>
        /// Must be called with the same key that was passed to AddManifestFile.
        /// </summary>
        public static string GetManifestFile(this IScanContext context, string manifestFileKey) =>
            context.GetContextValue<string>(manifestFileKey);
    }
}
