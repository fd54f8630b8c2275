/*
 * Represents one dependency line of a Carthage manifest: its repository kind, URL, version
 * constraint and the manifest origin it came from, all fixed at construction. ToString writes it
 * back in manifest form. CompareTo orders packages by origin, then kind, then URL, then
 * constraint.
 */
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;
using System;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO
{
    public sealed class CarthagePackage : IComparable
    {
        public PackageRepositoryType RepositoryType { get; }

        public string Url { get; }

        public IVersionConstraint VersionConstraint { get; }

        public PackageOrigin Origin { get; }

        public CarthagePackage(PackageOrigin origin,
                               PackageRepositoryType repositoryType,
                               string url,
                               IVersionConstraint versionConstraint)
        {
            VersionConstraint = versionConstraint;
            RepositoryType = repositoryType;
            Url = url;
            Origin = origin;
        }

        /// <summary>
        /// Yields origin, repository, URL and constraint in that order, and positional patterns
        /// such as (origin, _, _, constraint) rely on this order.
        /// </summary>
        public void Deconstruct(out PackageOrigin origin,
                                out PackageRepositoryType repository,
                                out string url,
                                out IVersionConstraint constraint)
        {
            constraint = VersionConstraint;
            repository = RepositoryType;
            url = Url;
            origin = Origin;
        }

        public override string ToString()
        {
            // AnyVersion prints as an empty string, so no trailing space is added. For example, a
            // Github package with URL x and AnyVersion prints as "github x".
            var extraData = string.IsNullOrEmpty(VersionConstraint.ToString())
                ? ""
                : $" {VersionConstraint}";

            return $"{RepositoryType.ToTypeString()} {Url}{extraData}";
        }

        public int CompareTo(object obj)
        {
            // This package sorts before any object that is not a CarthagePackage, null included.
            if (!(obj is CarthagePackage package))
            {
                return -1;
            }

            // Each step compares the other package against this one, so every key sorts in
            // descending order; for example, a higher origin value sorts first.
            var originCompare = package.Origin.CompareTo(Origin);
            if (originCompare != 0)
            {
                return originCompare;
            }

            var repositoryCompare = package.RepositoryType.CompareTo(RepositoryType);
            if (repositoryCompare != 0)
            {
                return repositoryCompare;
            }

            // URLs are compared ordinally, ignoring case. Only when they match does the
            // constraint's own CompareTo decide.
            var urlCompare = string.Compare(package.Url,
                                            Url,
                                            StringComparison.OrdinalIgnoreCase);

            return urlCompare != 0
                ? urlCompare
                : package.VersionConstraint.CompareTo(VersionConstraint);
        }
    }
}
