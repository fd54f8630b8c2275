/*
 * Pairs a file's name with its raw bytes, both freely settable.
 */
namespace Peldera.SourceResolver
{
    public sealed class FileContent
    {
        public byte[] Content { get; set; }

        public string Name { get; set; }
    }
}
