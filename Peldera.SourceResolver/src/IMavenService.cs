/*
 * Contract for resolving a Maven project's dependency tree from a directory.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public interface IMavenService : IDependencyService
    {
        IReadOnlyCollection<MavenTextTreeRow> ResolveDependencies(string workingDirectory);
    }
}
