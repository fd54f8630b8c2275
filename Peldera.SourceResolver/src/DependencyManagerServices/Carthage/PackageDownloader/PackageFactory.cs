using System;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader
{
    public static class PackageFactory{
        /// <summary>
        /// Matches "type url [op] [version]". The url and version may be quoted, and the operator
        /// is one of &gt;=, ~&gt; or ==. For example, github "a/b" ~&gt; 1.2 gives type github, url
        /// "a/b", constraint ~&gt; and version 1.2.
        /// </summary>
        private static readonly Regex PackageLineMatcher = 
            new(
                @"^(?<type>\w+)\s+(?<url>""[^""]*""|\S+)\s*((?<constraint>\>=|~\>|==)\s*)?(?<version>""[^""]*""|\d+(\.\d+)*([+-]\w+(\.\d+)*)?)?\s*$",
                RegexOptions.Compiled);

        /// <summary>
        /// Load a package from based on the specified parameters
        /// </summary>
        /// <param name="origin">Defines if the package should be treated as Public or Private</param>
        /// <param name="packageSpecLine">The package specification in the cartfile format</param>
        /// <returns>An object within the Carthage namespace understanding of packages</returns>
        public static CarthagePackage LoadPackage(PackageOrigin origin, string packageSpecLine)
        {
            // A comment line names no package; the manifest drops the null.
            if (packageSpecLine.TrimStart().StartsWith('#')) return null;

            // A line that does not match is rejected rather than built from empty group values.
            var match = PackageLineMatcher.Match(packageSpecLine);
            if (!match.Success)
            {
                throw new FormatException($"Invalid package specification line: {packageSpecLine}");
            }

            // Extract matched values
            string constraint = match.Groups["constraint"].Value;
            string version = match.Groups["version"].Value;
            string type = match.Groups["type"].Value;
            string url = match.Groups["url"].Value;
            // The constraint may be empty when only a version is given, or both may be empty when
            // neither is given.
            IVersionConstraint versionConstraint = constraint.ToCarthageVersionConstraint(version);
            PackageRepositoryType packageRepositoryType = type.ToCarthagePackageRepositoryType();
            return new CarthagePackage(origin, packageRepositoryType, url, versionConstraint);
        }
    }
}
