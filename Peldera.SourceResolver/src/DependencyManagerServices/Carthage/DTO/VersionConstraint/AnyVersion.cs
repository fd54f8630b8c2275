using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using System;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint
{
    /// <summary>
    /// The constraint with no version. Any two instances compare as equal, and, as the other
    /// constraints order kinds from the last to the first, it sorts after any other constraint.
    /// </summary>
    public sealed class AnyVersion : IVersionConstraint, IComparable
    {
        public PackageVersionConstraint Kind() => PackageVersionConstraint.Any;

        public void Deconstruct(out PackageVersionConstraint constraint,
                                out string versionReference)
        {
            constraint = Kind();
            versionReference = string.Empty;
        }

        /// <summary>
        /// Prints as empty so a package line with this constraint shows no version.
        /// </summary>
        public override string ToString() => string.Empty;

        public int CompareTo(object obj)
        {
            if (obj is AnyVersion _)
            {
                return 0;
            }

            return 1;
        }
    }
}
