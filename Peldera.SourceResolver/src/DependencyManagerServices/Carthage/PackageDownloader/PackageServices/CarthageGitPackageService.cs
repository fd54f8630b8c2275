/*
 * Implements the Git package service as an iterator that yields nothing, so every package
 * reference and base path produces an empty sequence of manifest files.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices
{
    public sealed class CarthageGitPackageService : ICarthageGitPackageService
    {
        public IEnumerable<CarthageManifestFile> CollectGitRepositoryInformationFromPackageReference(
        CarthagePackage package,
        string localBasePath)
        {
            yield break;
        }
    }   
}
