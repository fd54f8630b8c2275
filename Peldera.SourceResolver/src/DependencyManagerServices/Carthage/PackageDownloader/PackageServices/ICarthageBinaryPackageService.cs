/*
 * Contract for Carthage binary packages: listing the versions available at a URL, mapping a
 * version in a binary package list to its URL, and getting a package's URL.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices
{
    public interface ICarthageBinaryPackageService
    {
        public IEnumerable<string> GetBinaryPackageVersions(string url);
        public string GetUrlForVersion(string binaryPackageListUrl, string version);
        public string GetUrl(CarthagePackage package);
    }
}
