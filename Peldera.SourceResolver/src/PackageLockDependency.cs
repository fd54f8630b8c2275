/*
 * One entry of an npm package-lock dependency tree, with child entries nested by package name
 * under Dependencies.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public sealed class PackageLockDependency
    {
        /// <summary>
        /// Both maps start empty, so an entry that lacks these keys can still be walked without
        /// null checks.
        /// </summary>
        public PackageLockDependency()
        {
            Requires = new Dictionary<string, string>();
            Dependencies = new Dictionary<string, PackageLockDependency>();
        }

        public Dictionary<string, PackageLockDependency> Dependencies { get; set; }

        public bool Dev { get; set; }

        public string Integrity { get; set; }

        public string Resolved { get; set; }

        public Dictionary<string, string> Requires { get; set; }

        public string Version { get; set; }

        public bool Missing { get; set; }
    }
}
