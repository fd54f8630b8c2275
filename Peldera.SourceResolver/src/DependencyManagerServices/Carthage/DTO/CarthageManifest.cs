/*
 * Holds the packages read from one Carthage manifest as a list tagged with a single origin. The
 * protected constructor copies the given packages in order and drops any null entries.
 */
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO
{
    public class CarthageManifest : List<CarthagePackage>
    {
        public PackageOrigin Origin { get; }

        private CarthageManifest(PackageOrigin origin)
        {
            Origin = origin;
        }

        protected CarthageManifest(
            PackageOrigin origin, IEnumerable<CarthagePackage> elems)
            : this(origin)
        {
            AddRange(elems.Where(package => package != null));
        }
    }
}
