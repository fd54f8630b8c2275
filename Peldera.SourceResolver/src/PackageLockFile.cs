/*
 * Models a lock file: name, version, a requires flag and a getter-only map of package names to
 * lock entries, created empty in the constructor.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public class PackageLockFile
    {
        public PackageLockFile()
        {
            Dependencies = new Dictionary<string, PackageLockDependency>();
        }

        public Dictionary<string, PackageLockDependency> Dependencies { get; }
        public string Name { get; set; }
        public bool Requires { get; set; }
        public string Version { get; set; }
    }
}
