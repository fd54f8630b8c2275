/*
 * Groups the exclude, user-exclude and include file patterns for a folder scan, each starting
 * empty rather than null.
 */
namespace Peldera.SourceResolver
{
    public sealed class FolderAnalyzerParameters
    {
        public ScanFilePattern ExcludePattern { get; set; } = new ScanFilePattern();

        public ScanFilePattern UserExcludePattern { get; set; } = new ScanFilePattern();
        public ScanFilePattern IncludePattern { get; set; } = new ScanFilePattern();
    }
}
