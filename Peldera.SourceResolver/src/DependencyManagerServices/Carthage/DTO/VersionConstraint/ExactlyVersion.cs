/*
 * Represents a Carthage "exactly" constraint that can print with or without its operator. Ordering
 * uses kind first, then culture-invariant comparison of the version text.
 */
using System;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint
{
    public sealed class ExactlyVersion : IVersionConstraint
    {
        private readonly string _versionReference;
        /// <summary>
        /// When false, ToString prints the bare version with no constraint operator; the
        /// constructor defaults it to true.
        /// </summary>
        private readonly bool _constrained;
        
        public ExactlyVersion(string version, bool constrained=true)
        {
            _versionReference = version;
            _constrained = constrained;
        }
        
        public void Deconstruct(out PackageVersionConstraint constraint, out string versionReference)
        {
            constraint = this.Kind();
            versionReference = _versionReference;
        }
        
        public PackageVersionConstraint Kind()
        {
            return PackageVersionConstraint.Exactly;
        }
        
        public override string ToString()
        {
            // Example: "1.2.0" with constrained false prints just "1.2.0"; with true it prints the
            // operator text, a space, then "1.2.0".
            var constraint = _constrained ? PackageVersionConstraint.Exactly.ToConstraintString() + " " : "";
            return  constraint + _versionReference;
        }

        public int CompareTo(object obj)
        {
            if (!(obj is IVersionConstraint otherConstraint))
            {
                return 1;
            }

            if (!(obj is ExactlyVersion other))
            {
                // Other kinds compare other-to-this: against GitReference (4) this Exactly (3)
                // gets a positive value and sorts after it.
                return otherConstraint.Kind().CompareTo(this.Kind());
            }

            // The constrained flag plays no part here or in Deconstruct, so two instances
            // differing only in it compare as 0.
            return string.Compare(_versionReference, other._versionReference, StringComparison.InvariantCulture);
        }
    }
}
