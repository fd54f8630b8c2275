/*
 * An empty sealed class that carries no data of its own.
 */
namespace Peldera.SourceResolver
{
    public sealed class FileArchive
    {
    }
}
