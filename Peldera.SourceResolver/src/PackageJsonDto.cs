/*
 * Holds a package manifest's name and version, plus two maps from package name to version for
 * runtime and development dependencies.
 */
using System.Collections.Generic;


namespace Peldera.SourceResolver
{
    public sealed class PackageJsonDto
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public Dictionary<string, string> Dependencies { get; set; }

        public Dictionary<string, string> DevDependencies { get; set; }
    }
}
