/*
 * Common contract of the Carthage constraint classes: each reports its kind, deconstructs into
 * kind and version text, and is comparable.
 */
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using System;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint
{
    public interface IVersionConstraint: IComparable
    {
        public void Deconstruct(out PackageVersionConstraint constraint, out string version);
        
        public PackageVersionConstraint Kind();
    }
}
