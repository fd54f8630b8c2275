/*
 * Turns manifest text into packages and manifest files, and turns packages into resolved URLs,
 * folder names and ResolvedDependencyV2 records. Text goes line by line through GetLines into the
 * CarthageManifestFile string constructor, which parses each non-blank line with
 * ToCarthagePackage. ToResolvedDependencyV2 builds on ToResolvedUrl and ResolvedVersionTag.
 */
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions
{
    public static class CarthagePackageExtensions
    {
        /// <summary>
        /// PackageFactory.LoadPackage parses the single line with the given origin.
        /// </summary>
        public static CarthagePackage ToCarthagePackage(this string packageEntry,
                                                        PackageOrigin origin)
        {
            return PackageFactory.LoadPackage(origin: origin,
                                              packageSpecLine: packageEntry);
        }

        /// <summary>
        /// StreamReader splits on \n, \r\n and \r alike. The iterator is lazy, and the streams are
        /// disposed when enumeration ends.
        /// </summary>
        private static IEnumerable<string> GetLines(this string content)
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            using var reader = new StreamReader(stream);
            while (!reader.EndOfStream)
            {
                yield return reader.ReadLine();
            }
        }

        public static CarthageManifestFile ToCarthagePackageManifestFile(this string content,
                                                                         PackageOrigin packageOrigin,
                                                                         ManifestOrigin manifestOrigin,
                                                                         string path)
        {
            return new CarthageManifestFile(origin: packageOrigin,
                                            manifestSource: manifestOrigin,
                                            path: path,
                                            elems: GetLines(content));
        }

        public static string ToResolvedUrl(this CarthagePackage package)
        {
            // Only the version reference is used; the constraint kind is discarded.
            var (_, versionTag) = package.VersionConstraint;
            // Binary packages resolve through CarthageBinaryPackageService, using the URL without
            // quotes. Every other kind returns the URL unchanged, quotes included.
            return package.RepositoryType switch
            {
                PackageRepositoryType.Binary => new CarthageBinaryPackageService().GetUrlForVersion(binaryPackageListUrl: package.Url.Trim('"'),
                                                                                                    version: versionTag),
                PackageRepositoryType.Github => package.Url,
                PackageRepositoryType.Git => package.Url,
                PackageRepositoryType.Unknown => package.Url,
                _ => package.Url,
            };
        }

        /// <summary>
        /// AnyVersion carries an empty reference, so it is reported as "latest". Other constraints
        /// return their reference.
        /// </summary>
        private static string ResolvedVersionTag(this CarthagePackage package)
        {
            var (constraint, versionReference) = package.VersionConstraint;
            return constraint switch
            {
                PackageVersionConstraint.Any => "latest",
                _ => versionReference,
            };
        }

        public static string FolderPath(this CarthagePackage package)
        {
            var rawName = package.Url.Trim('"').Split('/').Last();
            var lastIndexOfExtension = rawName.LastIndexOf('.');
            return lastIndexOfExtension > 0 ? rawName[..lastIndexOfExtension] : rawName;
        }

        public static ResolvedDependencyV2 ToResolvedDependencyV2(this CarthagePackage package,
                                                                  bool isDirect,
                                                                  bool isDevelopment)
        {
            var (_, version) = package.VersionConstraint;
            if (package.VersionConstraint is AnyVersion _)
            {
                version = package.ResolvedVersionTag();
            }

            // Quotes are trimmed from both the version and the URL, and slashes become colons, so
            // the URL "owner/repo" yields the name "owner:repo".
            version = version.Trim('"');
            var resolvedUrl = package.ToResolvedUrl().Trim('"').Replace("/", ":");
            // A new Guid is drawn on each call, so converting the same package twice gives two
            // different node ids.
            return ResolvedDependencyCreatorV2.CreateCarthage(nodeId: Guid.NewGuid(),
                                                              name: resolvedUrl,
                                                              version: version,
                                                              isDirect: isDirect,
                                                              isDevelopment: isDevelopment);
        }
    }
}
