/*
 * Represents a Carthage constraint pinning a Git reference kept as raw text, ordered against other
 * constraints by kind and then by that text under culture-invariant comparison.
 */
using System;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint
{
    public sealed class GitReferenceVersion : IVersionConstraint
    {
        private readonly string _versionReference;
        
        public GitReferenceVersion(string version)
        {
            _versionReference = version;
        }
        
        public void Deconstruct(out PackageVersionConstraint constraint, out string versionReference)
        {
            constraint = this.Kind();
            versionReference = _versionReference;
        }
        
        public PackageVersionConstraint Kind()
        {
            return PackageVersionConstraint.GitReference;
        }
        
        public override string ToString()
        {
            return PackageVersionConstraint.GitReference.ToConstraintString() + " " + _versionReference;
        }

        public int CompareTo(object obj)
        {
            if (!(obj is IVersionConstraint otherConstraint))
            {
                // Null or any object that is not a constraint makes this one compare greater,
                // returning 1.
                return 1;
            }

            if (!(obj is GitReferenceVersion other))
            {
                // GitReference is the highest kind (4), so other.Kind().CompareTo(4) is negative
                // for every other kind and this constraint sorts before all of them.
                return otherConstraint.Kind().CompareTo(this.Kind());
            }

            return string.Compare(_versionReference, other._versionReference, StringComparison.InvariantCulture);
        }
    }
}
