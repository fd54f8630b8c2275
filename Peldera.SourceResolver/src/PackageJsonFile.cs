/*
 * Models a package manifest as two name-to-version maps, both created empty so callers never see
 * null before deserialization fills them.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public class PackageJsonFile
    {
        public PackageJsonFile()
        {
            Dependencies = new Dictionary<string, string>();
            DevDependencies = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Dependencies { get; set; }
        public Dictionary<string, string> DevDependencies { get; set; }
    }
}
