/*
 * Contract for unpacking archives under a project path and returning the folders created.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface ICompressedFileExtractor
    {
        ICollection<string> ExtractArchives(string projectPath);
    }
}
