/*
 * Contract that gathers Carthage manifest files from a package reference into a sequence, working
 * under a given local base path.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices
{
    public interface ICarthagePackageDownloaderService
    {
        public IEnumerable<CarthageManifestFile> CollectInformationFromPackageReference(
            CarthagePackage package, string localBasePath);
    }
}
