/*
 * Mutable model of a package.json: name, version, and dependency maps keyed by package name with
 * version strings.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public sealed class PackageJsonData
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public Dictionary<string, string> Dependencies { get; set; }

        public Dictionary<string, string> DevDependencies { get; set; }
    }
}
