/*
 * Read-only Ivy settings: build file relative path and report files directory.
 */
namespace Peldera.SourceResolver
{
    public interface IIvyResolveOptions
    {
        public string BuildFileRelativePath { get; }
        public string ReportFilesDir { get; }
    }
}
