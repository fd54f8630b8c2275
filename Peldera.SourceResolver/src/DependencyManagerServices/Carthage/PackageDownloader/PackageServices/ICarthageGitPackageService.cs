/*
 * Contract that gathers Carthage manifest files for a package held in a Git repository, working
 * under a given local base path.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices
{
    public interface ICarthageGitPackageService
    {
        public IEnumerable<CarthageManifestFile> CollectGitRepositoryInformationFromPackageReference(CarthagePackage package, string localBasePath);
    }
}
