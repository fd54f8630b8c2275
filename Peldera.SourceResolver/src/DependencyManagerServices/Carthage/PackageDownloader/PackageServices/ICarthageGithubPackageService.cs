/*
 * Contract for Carthage packages on GitHub: gathering their manifest files under a local base
 * path, and finding the release tag for a package.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices
{
    public interface ICarthageGithubPackageService
    {
        public IEnumerable<CarthageManifestFile> CollectGithubRepositoryInformationFromPackageReference(CarthagePackage package, string localBasePath);
        public string GetReleaseTagForPackage(CarthagePackage package);
    }
}
