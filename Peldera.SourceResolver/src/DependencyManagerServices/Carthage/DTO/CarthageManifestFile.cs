/*
 * Builds a manifest from the lines of a Carthage file and records where the file came from and its
 * path. Every overload ends up at the one that takes parsed packages. The string overload skips
 * blank or whitespace-only lines and parses the rest with ToCarthagePackage, and the async
 * overload does the same through ToCarthagePackages. The base constructor then drops null
 * packages. The string overload's Where and Select are lazy, but AddRange enumerates them inside
 * the constructor, so a parse error surfaces during construction.
 */
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO
{
    public sealed class CarthageManifestFile : CarthageManifest
    {
        private readonly ManifestOrigin _manifestSource;

        public ManifestOrigin ManifestOrigin => _manifestSource;

        public string Path { get; }

        /// <summary>
        /// Only passes the packages to the base. The public overloads set the manifest source and
        /// path afterwards.
        /// </summary>
        private CarthageManifestFile(PackageOrigin origin,
                                     IEnumerable<CarthagePackage> elems) :
            base(origin,
                 elems)
        {
        }

        public CarthageManifestFile(PackageOrigin origin,
                                    ManifestOrigin manifestSource,
                                    string path,
                                    IEnumerable<CarthagePackage> elems) :
            this(origin,
                 elems)
        {
            _manifestSource = manifestSource;
            Path = path;
        }

        public CarthageManifestFile(PackageOrigin origin,
                                    ManifestOrigin manifestSource,
                                    string path,
                                    IEnumerable<string> elems) :
            this(origin,
                 manifestSource,
                 path,
                 elems.Where(content => !string.IsNullOrWhiteSpace(content))
                      .Select(x => x.ToCarthagePackage(origin)))
        {
        }

        /// <summary>
        /// Reads the whole async stream into a list, skipping blank lines, so the caller gets a
        /// finished sequence.
        /// </summary>
        private static async Task<IEnumerable<CarthagePackage>> ToCarthagePackages(IAsyncEnumerable<string> elements,
                                                                                   PackageOrigin origin)
        {
            var packages = new List<CarthagePackage>();

            await foreach (var element in elements)
            {
                if (string.IsNullOrWhiteSpace(element))
                {
                    continue;
                }

                packages.Add(element.ToCarthagePackage(origin));
            }

            return packages;
        }

        /// <summary>
        /// Waits synchronously on Result, so the constructor returns only after the whole stream
        /// has been read and parsed.
        /// </summary>
        public CarthageManifestFile(PackageOrigin origin,
                                    ManifestOrigin manifestSource,
                                    string path,
                                    IAsyncEnumerable<string> elems) :
            this(origin: origin,
                 manifestSource: manifestSource,
                 path: path,
                 elems: ToCarthagePackages(elements: elems, origin: origin).Result)
        {
        }
    }
}
