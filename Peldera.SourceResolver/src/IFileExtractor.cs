/*
 * Contract for extracting one archive into a folder, with an optional filter.
 */
namespace Peldera.SourceResolver
{
    public interface IFileExtractor
    {
        void ExtractZip(string archive, string extractedFolderPath, string? filter = null);
    }
}
