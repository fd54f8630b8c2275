/*
 * Holds one lock entry's parsed fields, plus the direct and development flags that
 * YarnDependenciesProvider sets later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver
{
    public sealed class YarnPackageLockDependency
    {
        public YarnPackageLockDependency()
        {
            IsDevelopment = false;
            // NodeId is a new GUID for each instance, so it differs between runs; it ties a
            // child's ID to the child's own record.
            NodeId = Guid.NewGuid();
        }

        public Guid NodeId { get; }

        public string Version { get; set; }

        public string Resolved { get; set; }

        public string Integrity { get; set; }

        public bool IsDirect { get; set; }

        public bool IsDevelopment { get; set; }

        public List<string> Dependencies { get; set; }

        public List<string> OptionalDependencies { get; set; }

        /// <summary>
        /// Lists regular specs first, then optional ones, treating null lists as empty; a new list
        /// is built on each read.
        /// </summary>
        public IReadOnlyCollection<string> AllDependencies => Dependencies.EmptyIfNull()
            .Concat(OptionalDependencies.EmptyIfNull())
            .ToList();
    }
}
