/*
 * Contract that creates sbt fallback files from command output, returning a sequence of strings,
 * and removes fallback files from given folders.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Sbt
{
    public interface ISbtFallbackService
    {
        public IEnumerable<string> GenerateFallbackFiles(string commandOutput);
        public void RemoveFallbackFiles(IEnumerable<string> folders);
    }
}
