/*
 * Extracts archives with SharpZipLib's FastZip, passing the archive path, target folder and
 * optional filter straight through; one FastZip instance is reused for every call on this
 * extractor.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace Peldera.SourceResolver
{
    public sealed class ZipFileExtractor : IFileExtractor
    {
        private readonly FastZip _zipProvider;

        public ZipFileExtractor()
        {
            _zipProvider = new FastZip();
        }

        public void ExtractZip(string archive, string extractedFolderPath, string? filter = null)
        {
            _zipProvider.ExtractZip(archive, extractedFolderPath, filter);
        }
    }
}
