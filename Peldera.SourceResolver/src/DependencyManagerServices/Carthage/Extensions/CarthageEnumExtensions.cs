/*
 * Maps Carthage manifest tokens to the program's enums and constraint types, and back. Operators
 * map to constraint objects and strings, repository keywords to PackageRepositoryType, and
 * manifest file names to PackageOrigin.
 */
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint;
using System;
using System.IO;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions
{
    public static class CarthageEnumExtensions
    {
        public static IVersionConstraint ToCarthageVersionConstraint(this string constraint,
                                                                     string version)
        {
            // A null version gives false here and in Version.TryParse, so it falls through to
            // AnyVersion below.
            var startsWithQuote = version?.StartsWith('"') ?? false;
            var successfulParsed = Version.TryParse(version?.Trim('"'), out _);

            // Without an operator, a quoted value that is not a plain version becomes a git
            // reference, and anything else non-empty becomes an exact version. For example,
            // "\"main\"" gives GitReferenceVersion, "\"1.2.3\"" or 1.2.3 give ExactlyVersion, and
            // an empty version gives AnyVersion.
            return constraint switch
            {
                "==" => new ExactlyVersion(version, constrained: true), // double equal
                ">=" => new AtLeastVersion(version), // at least
                "~>" => new CompatibleWithVersion(version), // compatible with
                _ => !string.IsNullOrEmpty(version)
                        ? (startsWithQuote && !successfulParsed ? new GitReferenceVersion(version) : new ExactlyVersion(version))
                        : new AnyVersion(),
            };
        }

        public static string ToConstraintString(this PackageVersionConstraint constraint)
        {
            // Any, and any kind not listed, map to an empty string.
            return constraint switch
            {
                PackageVersionConstraint.Exactly => "==",
                PackageVersionConstraint.AtLeast => ">=",
                PackageVersionConstraint.CompatibleWith => "~>",
                _ => "",
            };
        }

        public static PackageRepositoryType ToCarthagePackageRepositoryType(this string repositoryType)
        {
            // Matching is exact and case-sensitive, so anything else, such as "Git", becomes
            // Unknown.
            return repositoryType switch
            {
                "git" => PackageRepositoryType.Git,
                "binary" => PackageRepositoryType.Binary,
                "github" => PackageRepositoryType.Github,
                _ => PackageRepositoryType.Unknown,
            };
        }

        public static string ToTypeString(this PackageRepositoryType repositoryType) =>
            repositoryType switch
            {
                PackageRepositoryType.Git => "git",
                PackageRepositoryType.Binary => "binary",
                PackageRepositoryType.Github => "github",
                _ => string.Empty,
            };

        /// <summary>
        /// Only the file name counts and case is ignored, so "/repo/Cartfile.resolved" gives
        /// Resolved.
        /// </summary>
        public static PackageOrigin ToCarthagePackageOrigin(this string manifestFileName) =>
            Path.GetFileName(manifestFileName)
                .ToLowerInvariant() switch
                {
                    "cartfile" => PackageOrigin.Regular,
                    "cartfile.resolved" => PackageOrigin.Resolved,
                    "cartfile.private" => PackageOrigin.Private,
                    _ => PackageOrigin.Unknown,
                };
    }
}
