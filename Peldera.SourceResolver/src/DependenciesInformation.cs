/*
 * Holds a node's child ids as a duplicate-free set and a direct flag that starts false and can
 * only be switched on, never back off.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public sealed class DependenciesInformation
    {
        public bool IsDirect { get; private set; }

        public HashSet<Guid> Children { get; }

        public void SetAsDirect() => IsDirect = true;

        public DependenciesInformation()
        {
            Children = new HashSet<Guid>();
            IsDirect = false;
        }
    }
}
