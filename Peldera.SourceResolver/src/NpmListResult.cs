/*
 * Two shapes of npm list output, each with a name, a version and a dependency map; only
 * NpmListResult starts with an empty map, so its map is never null unless assigned.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public class NpmListJsonResult
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public Dictionary<string, PackageLockDependency> Dependencies { get; set; }
    }

    public class NpmListResult
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public Dictionary<string, PackageLockDependency> Dependencies { get; set; } = new Dictionary<string, PackageLockDependency>();
    }
}
