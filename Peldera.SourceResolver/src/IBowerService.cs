/*
 * Bower service contract: resolves a text dependency tree for a directory and .bowerrc path, and
 * reports partial results.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IBowerService : IDependencyService
    { 
        public IReadOnlyCollection<BowerTextTreeRow> ResolveDependencyTree(string workingDirectory, string bowerrcFilePath);
        public bool IsPartialResults();
    }
}
