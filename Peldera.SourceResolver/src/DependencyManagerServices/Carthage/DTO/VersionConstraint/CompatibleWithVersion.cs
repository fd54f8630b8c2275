/*
 * Represents a Carthage "compatible with" constraint on raw version text and sorts it among the
 * other constraint classes. Kind is compared first; the culture-invariant text comparison applies
 * only when both sides are of this class.
 */
using System;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint
{
    public sealed class CompatibleWithVersion : IVersionConstraint
    {
        private readonly string _versionReference;
        
        public CompatibleWithVersion(string version)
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
            return PackageVersionConstraint.CompatibleWith;
        }
        
        public override string ToString()
        {
            return PackageVersionConstraint.CompatibleWith.ToConstraintString() + " " + _versionReference;
        }

        public int CompareTo(object obj)
        {
            if (!(obj is IVersionConstraint otherConstraint))
            {
                // A null or non-constraint argument yields 1, placing this constraint after it.
                return 1;
            }

            if (!(obj is CompatibleWithVersion other))
            {
                // The other's kind is compared to this one's, so against Any (0) this
                // CompatibleWith (1) gets a negative value and sorts before it.
                return otherConstraint.Kind().CompareTo(this.Kind());
            }

            // Same kind: "2.0" against "2.0.1" is negative, since a shorter prefix sorts first.
            return string.Compare(_versionReference, other._versionReference, StringComparison.InvariantCulture);
        }
    }
}
