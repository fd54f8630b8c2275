/*
 * Collects manifest files for a package by handing it to the GitHub or git service according to
 * its repository kind. A Git package whose URL points at GitHub is first rewritten into a Github
 * package. Its URL becomes the owner/repo path, and it keeps the original origin and constraint,
 * so both kinds reach the same GitHub service. Binary and unknown packages yield no manifests.
 */
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices
{
    public sealed class CarthagePackageDownloaderService : ICarthagePackageDownloaderService
    {
        private readonly ICarthageGithubPackageService _githubService;
        private readonly ICarthageGitPackageService _gitService;
        private static readonly Regex GithubSourceRecognizer = new Regex(pattern: "^(https://(www\\.)?github\\.com/|git@)(?<path>[\\w\\-_\\.]+/(\\w|-|_|(?!\\.git$)\\.)+)(\\.git)?$",
                                                                        options: RegexOptions.Compiled);

        public CarthagePackageDownloaderService(ICarthageGithubPackageService githubService,
                                                ICarthageGitPackageService gitService)
        {
            _githubService = githubService;
            _gitService = gitService;
        }

        public IEnumerable<CarthageManifestFile> CollectInformationFromPackageReference(CarthagePackage package,
                                                                                        string localBasePath)
        {
            switch (package.RepositoryType)
            {
                case PackageRepositoryType.Git:
                    {
                        // The out value becomes the URL of the rewritten package, while repository
                        // kind and old URL are dropped in the deconstruction below.
                        if (IsGithubUrl(package, out var newGithubPath))
                        {
                            var (origin, _, _, constraint) = package;

                            var newGithubPackage = new CarthagePackage(origin: origin,
                                                                       repositoryType: PackageRepositoryType.Github,
                                                                       url: newGithubPath,
                                                                       versionConstraint: constraint);

                            return _githubService.CollectGithubRepositoryInformationFromPackageReference(package: newGithubPackage,
                                                                                                         localBasePath: localBasePath);
                        }

                        return _gitService.CollectGitRepositoryInformationFromPackageReference(package: package,
                                                                                               localBasePath: localBasePath);
                    }
                case PackageRepositoryType.Github:
                    {
                        return _githubService.CollectGithubRepositoryInformationFromPackageReference(package: package,
                                                                                                     localBasePath: localBasePath);
                    }
                // Binary packages, and any other kind, end here with an empty sequence, not null.
                case PackageRepositoryType.Binary:
                    return Enumerable.Empty<CarthageManifestFile>();
                default:
                    return Enumerable.Empty<CarthageManifestFile>();
            }
        }

        public static bool IsGithubUrl(CarthagePackage package,
                                       out string newGithubPath)
        {
            // Quotes around the URL are removed before matching.
            var fixedUrl = package.Url.Trim('"');
            // When the whole URL does not match, Replace leaves it unchanged, so newGithubPath is
            // then the trimmed URL.
            newGithubPath = GithubSourceRecognizer.Replace(input: fixedUrl,
                                                           replacement: "${path}");

            return fixedUrl.StartsWith("https://github.com") ||
                   fixedUrl.StartsWith("https://www.github.com") ||
                   fixedUrl.StartsWith("git@github.com");
        }
    }
}
