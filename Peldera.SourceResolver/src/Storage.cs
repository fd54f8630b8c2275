/*
 * Holds the packages, registry and links storage strings nested in Bower registry settings.
 */
namespace Peldera.SourceResolver
{
    public sealed class Storage
    {
        public string Packages { get; set; }
        public string Registry { get; set; }
        public string Links { get; set; }
    }
}
