/*
 * Holds a Carthage "at least" constraint as raw version text and orders it among other
 * constraints: by kind first, then by the text compared culture-invariantly, not as parsed
 * versions.
 */
using System;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint
{
    public sealed class AtLeastVersion : IVersionConstraint
    {
        private readonly string _versionReference;

        public PackageVersionConstraint Kind()
        {
            return PackageVersionConstraint.AtLeast;
        }

        public AtLeastVersion(string version)
        {
            _versionReference = version;
        }

        public void Deconstruct(out PackageVersionConstraint constraint, out string versionReference)
        {
            constraint = PackageVersionConstraint.AtLeast;
            versionReference = _versionReference;
        }

        public override string ToString()
        {
            return PackageVersionConstraint.AtLeast.ToConstraintString() + " " + _versionReference;
        }

        public int CompareTo(object obj)
        {
            // Null or any non-constraint argument makes this constraint compare as greater,
            // returning 1.
            if (!(obj is IVersionConstraint otherConstraint))
            {
                return 1;
            }

            if (!(obj is AtLeastVersion other))
            {
                // The other's kind is compared to this one's, reversing enum order: against
                // Exactly (3) this AtLeast (2) gets a positive value and sorts after it.
                return otherConstraint.Kind().CompareTo(this.Kind());
            }

            // Text comparison, not numeric: "1.10" sorts before "1.9" because '1' precedes '9'.
            return string.Compare(_versionReference, other._versionReference, StringComparison.InvariantCulture);
        }
    }
}
