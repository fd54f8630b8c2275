/*
 * Parses Podfile.lock text into resolved dependencies keyed by string.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IPodfileLockParser
    {
        IDictionary<string, ResolvedDependencyV2> ParsePodfileLock(string fileContent);
    }
}
