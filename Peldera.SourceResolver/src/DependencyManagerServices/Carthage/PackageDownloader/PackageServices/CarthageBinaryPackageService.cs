/*
 * Resolves download URLs for Carthage binary packages from a JSON index whose property names are
 * versions and whose values are URLs. GetUrl takes the version from a package's constraint and
 * passes it to GetUrlForVersion. That method downloads the index and, when the version is empty,
 * downloads it again through GetBinaryPackageVersions to pick the highest version. All requests go
 * through one WebClient held per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.VersionConstraint;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices
{
    // Delegating responsibility of get Binary Packages to separate class
    public sealed class CarthageBinaryPackageService : ICarthageBinaryPackageService
    {
        private WebClient Client { get; }

        public CarthageBinaryPackageService()
        {
            this.Client = new WebClient();
        }
        /// <summary>
        /// Parses the whole response as a JSON object and returns its property names, i.e. the
        /// listed versions; a null stream gives an empty sequence.
        /// </summary>
        public IEnumerable<String> GetBinaryPackageVersions(string url)
        {
            var uri = new Uri(url);
            using var stream= this.Client.OpenRead(uri);
            return stream is null ? Enumerable.Empty<String>() : JsonDocument.Parse(stream).RootElement.EnumerateObject().Select(x => x.Name);
        }

        public string GetUrlForVersion(string binaryPackageListUrl, string version)
        {
            using (var stream = Client.OpenRead(new Uri(binaryPackageListUrl)))
            {
                if (stream is null)
                {
                    return string.Empty;
                }

                // Deserialising into a string-to-string dictionary requires every value in the
                // index to be a string.
                var binaryPackageListJson = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    new System.IO.StreamReader(stream).ReadToEnd());
                
                // For example, "\"1.2.0\"" becomes "1.2.0". Only an empty result triggers the
                // second download and the choice of the highest parsed version.
                var trimmedVersion = version.Trim('"');
                if (string.IsNullOrEmpty(trimmedVersion))
                {
                    trimmedVersion =
                        GetBinaryPackageVersions(binaryPackageListUrl)
                            .Select(CarthageVersion.Parse)
                            .Max()
                            .ToString();
                }
                
                // The lookup uses CarthageVersion's formatted string, so an index key matches only
                // when it is written in that same format; otherwise the result is an empty string.
                var carthageVersion = CarthageVersion.Parse(trimmedVersion);
                return binaryPackageListJson is null || !binaryPackageListJson.ContainsKey(carthageVersion.ToString())
                    ? string.Empty
                    : binaryPackageListJson[carthageVersion.ToString()];
            }
        }

        public string GetUrl(CarthagePackage package)
        {
            // Only the version part of the constraint feeds the lookup, with quotes trimmed from
            // both URL and version.
            var (constraint, version) = package.VersionConstraint;
            var packageUrl = package.Url.Trim('"');
            return this.GetUrlForVersion(packageUrl, version.Trim('"'));
        }
    }
}
