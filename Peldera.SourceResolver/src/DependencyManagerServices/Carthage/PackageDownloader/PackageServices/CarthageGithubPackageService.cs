/*
 * Resolves a Carthage package's version constraint to a GitHub ref (tag, commit hash or branch)
 * and returns the Cartfile manifests found in the repository's top-level contents at that ref. The
 * constructor builds an Octokit client, authenticated only when a token environment variable is
 * set. GetReleaseTagForPackage chooses the ref from releases, tags and branches, and
 * CollectGithubRepositoryInformationFromPackageReference lists the contents at that ref and wraps
 * each manifest in a lazily read line stream. Every API call blocks on .Result, and its result is
 * kept in a per-instance MemoryCache with no expiration, so each repository or ref is fetched once
 * per instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.ScanConfiguration;
using Microsoft.Extensions.Caching.Memory;
using Octokit;
using Octokit.Internal;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices
{
    public sealed class CarthageGithubPackageService : ICarthageGithubPackageService
    {
        /// <summary>
        /// Names are compared exactly with the default case-sensitive comparer, so "cartfile" would
        /// not be kept.
        /// </summary>
        private static readonly ISet<string> ManifestFileNames = new HashSet<string>
        {
            "Cartfile.private",
            "Cartfile.resolved",
            "Cartfile"
        };

        // e.g. f1fabfa595ce03efb49f9c2f80f4d05df4c57098
        private static readonly Regex IsHashChecker =
            new Regex("^[a-fA-F0-9]{32,256}", RegexOptions.Compiled);

        // Numeric versioning e.g. 8.1, 8.1.3 (build number)
        private static readonly Regex IsVersionNumberChecker =
            new Regex(
                @"^(?<version>(?<major>\d+)(\.(?<minor>\d+(?<build>\.\d+)?)?)?)([-+][a-zA-Z](\d+(\.\d+)?)?)?$",
                RegexOptions.Compiled);

        /// <summary>
        /// Read once, when the connection is built; if the variable is unset or whitespace, the
        /// client stays anonymous.
        /// </summary>
        private readonly string                _githubTokenVariableName = "GITHUB_TOKEN";
        /// <summary>
        /// Keyed by "owner/name", holding the numeric repository id.
        /// </summary>
        private readonly MemoryCache           _repositoryIds = new MemoryCache(new MemoryCacheOptions());
        private readonly MemoryCache           _releasesCache = new MemoryCache(new MemoryCacheOptions());
        private readonly MemoryCache           _branchesCache = new MemoryCache(new MemoryCacheOptions());
        /// <summary>
        /// Holds two kinds of entry: directory listings keyed "id@ref" and raw file bytes keyed
        /// "user/repo/path@ref"; each reader asks for the value type it stored.
        /// </summary>
        private readonly MemoryCache           _contentCache  = new MemoryCache(new MemoryCacheOptions());
        private readonly MemoryCache           _tagsCache     = new MemoryCache(new MemoryCacheOptions());


        public CarthageGithubPackageService(IResolutionConfiguration resolutionConfiguration)
        {
            // GithubApiUrl must be an absolute URI, or the Uri constructor throws before any
            // client exists.
            Client = new GitHubClient(GetConnection(new Uri(resolutionConfiguration.GithubApiUrl)));
        }

        private IConnection GetConnection(Uri apiUrl)
        {
            var clientHandler = new HttpClientHandler();
            var httpClient = new HttpClientAdapter(ClientFactory);

            // The adapter gets its handler through this factory, so each service instance has its
            // own HttpClientHandler.
            HttpMessageHandler ClientFactory() => clientHandler;

            // The connection starts with anonymous credentials and is upgraded below only when a
            // token is present.
            var connection = new Connection(new ProductHeaderValue("CarthageSourceResolver"), apiUrl,
                new InMemoryCredentialStore(Credentials.Anonymous), httpClient, new SimpleJsonSerializer());

            if (TryGetGithubCredentials(out var credentials)) connection.Credentials = credentials;

            return connection;
        }

        private bool TryGetGithubCredentials(out Credentials credentials)
        {
            var maybeToken = Environment.GetEnvironmentVariable(_githubTokenVariableName);
            bool hasCredentials = !string.IsNullOrWhiteSpace(maybeToken);
            // A token-only Credentials object, so requests use token authentication rather than a
            // login and password.
            credentials = hasCredentials ? new Credentials(maybeToken) : null;

            return hasCredentials;
        }

        private GitHubClient Client { get; }
        
        /// <summary>
        /// Only wraps the line sequence without enumerating it, so no file bytes are downloaded
        /// until a consumer iterates contentLines.
        /// </summary>
        private CarthageManifestFile ToGithubManifestFile(RepositoryContent repositoryContent,
                                                          IAsyncEnumerable<string>  contentLines)
        {
            return new CarthageManifestFile(repositoryContent.Name.ToCarthagePackageOrigin(),
                                            ManifestOrigin.Github,
                                            repositoryContent.Path,
                                            contentLines);
        }

        /// <summary>
        /// Blocks on .Result, so API failures surface here as an AggregateException; a hit in
        /// _repositoryIds skips the request.
        /// </summary>
        private long GetGithubRepositoryId(string owner, string name)
        {
            var ownerNameKey = owner + '/' + name;


            if (_repositoryIds.TryGetValue(ownerNameKey, out long id)) return id;

            long repositoryId = Client.Repository.Get(owner, name).Result.Id;
            _repositoryIds.Set(ownerNameKey, repositoryId);

            return repositoryId;
        }

        /// <summary>
        /// Anchored only at the start: any string beginning with 32 or more hex characters matches,
        /// so a full 40-character SHA counts as a hash but a 7-character short SHA does not.
        /// </summary>
        public static bool IsHash(string maybeHash)  => IsHashChecker.IsMatch(maybeHash);

        /// <summary>
        /// Accepts "8", "8.1" and "8.1.3", optionally followed by "-" or "+", one letter and
        /// digits, as in "8.1.3-b2"; "v8.1" and "8.1-beta" do not match.
        /// </summary>
        private static bool IsNumericVersion(string maybeNumeric) => IsVersionNumberChecker.IsMatch(maybeNumeric);

        /// <summary>
        /// Returns null for non-GitHub packages; unlike GetGithubRepositoryId this lookup is not
        /// cached, so each call makes a request.
        /// </summary>
        private Repository? GetRepository(CarthagePackage package)
        {
            if (package.RepositoryType != PackageRepositoryType.Github) return null;

            (string owner, string name) = GetRepositoryNameParts(package.Url);

            return Client.Repository.Get(owner, name).Result;
        }

        /// <summary>
        /// Expects "owner/name" after quote trimming: "\"Alamofire/Alamofire\"" gives ("Alamofire",
        /// "Alamofire"); extra segments are ignored and fewer than two throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static (string, string) GetRepositoryNameParts(string url)
        {
            string[] parts = url.Trim('"').Split('/');
            string owner = parts[0];
            string name = parts[1];
            return (owner, name);
        }

        /// <summary>
        /// Returns the input itself when it looks like a hash, so a commit SHA is used directly as
        /// the ref.
        /// </summary>
        private bool TryGetReleaseTagFromHash(string commitHash, out string? releaseTagForPackage)
        {
            string actualHash = commitHash;

            if (IsHash(actualHash))
            {
                releaseTagForPackage = actualHash;

                return true;
            }

            releaseTagForPackage = null;

            return false;
        }

        /// <summary>
        /// Picks the lowest release whose version is still at or above the requested one, whatever
        /// order the releases were published in. With releases v3.0, v2.1, v2.0 and request 2.0.5,
        /// it returns v2.1.
        /// </summary>
        private static bool TryGetReleaseTagInBetweenExistingVersions(string                              originalCommitHash,
                                                                      IReadOnlyList<Release>              allReleasesDescendingOrdered,
                                                                      out string?                         tagName)
        {
            string trimmedVersion = originalCommitHash.TrimStart('v');

            // The "version" group leaves out any suffix, so "8.1-b2" is compared as 8.1; a
            // non-numeric request such as "main" fails to match and returns false.
            var match = IsVersionNumberChecker.Match(trimmedVersion);

            if (match.Success)
            {
                // Version treats missing parts as lower, so a request of 2.0 is met by tag v2.0.0,
                // but a request of 2.0.0 is not met by tag v2.0.
                string versionString = match.Groups["version"].Value;
                // Version needs a minor part, so a bare major number such as "2" is read as "2.0".
                var version = new Version(match.Groups["minor"].Success ? versionString : versionString + ".0");

                // Tags that fail to parse are skipped.
                var closest = allReleasesDescendingOrdered.Where(
                                   tag => Version.TryParse(tag.TagName.TrimStart('v'), out var thisVersion) && thisVersion >= version)
                                   .MinBy(tag => Version.Parse(tag.TagName.TrimStart('v')));

                // MinBy returns null when no release qualifies, for example when every tag is
                // above nothing or none parses.
                if (closest != null)
                {
                    tagName = closest.TagName;

                    return true;
                }
            }

            tagName = null;

            return false;
        }

        /// <summary>
        /// Resolves the ref first, then lists the contents at that ref and keeps only manifest
        /// names; ToList runs the listing and filtering now, while each manifest's bytes are
        /// fetched only when its lines are enumerated.
        /// </summary>
        public IEnumerable<CarthageManifestFile> CollectGithubRepositoryInformationFromPackageReference(CarthagePackage
                                                                                                                        package,
                                                                                                        string localBasePath)

        {
            // can you believe the Carthage Parser appends a double quote?
            var repoParts = package.Url.Trim('"')
                                   .Split('/');

            string user = repoParts[0];
            string repo = repoParts[1];

            // May be a release tag, a commit hash or a branch name, and is used unchanged as the
            // ref for both the listing and the raw file reads.
            string reference = GetReleaseTagForPackage(package);

            long id = GetGithubRepositoryId(user, repo);

            return GetAllReferencesByRefFromRepository(id, reference)
                  .Where(repositoryContent => ManifestFileNames.Contains(repositoryContent.Name))
                  .Select(ContentTransform).ToList();

            // Captures user, repo and reference; it receives a RepositoryContent, which derives
            // from RepositoryContentInfo, and skips blank and whitespace-only lines.
            async IAsyncEnumerable<string> ContentLessTransform(RepositoryContentInfo content)
            {
                // Synchronous and cached per path and ref, so enumerating the same manifest again
                // reads the cached bytes.
                byte[] rawContent = GetRawContentByRefFromRepository(user, repo, content, reference);
                
                await using var memoryStream = new MemoryStream(rawContent);
                using var reader       = new StreamReader(memoryStream);
                
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync();

                    if (string.IsNullOrWhiteSpace(line)) continue;

                    yield return line;
                }
            }

            CarthageManifestFile ContentTransform(RepositoryContent content)
            {
                var contentLines = ContentLessTransform(content);
                return ToGithubManifestFile(content, contentLines);
            }
        }

        /// <summary>
        /// Tries, in order: newest release when there is no constraint, the constraint as a hash,
        /// an exact release tag, the lowest release at or above a numeric version, a matching
        /// branch, a tag prefix, and then the newest release, the first tag or the default branch.
        /// </summary>
        public string GetReleaseTagForPackage(CarthagePackage package)
        {
            // The constraint type is discarded; only its text drives the choice.
            var(valueType, originalCommitHash) = package.VersionConstraint;

            string commitHash = originalCommitHash.Trim('"');

            // Non-GitHub packages get their trimmed constraint back with no lookups.
            if (package.RepositoryType != PackageRepositoryType.Github) return commitHash;

            // all version starts with v https://github.com/Carthage/Carthage/issues/3367
            if (IsNumericVersion(commitHash)) commitHash = 'v' + commitHash;

            // Not null here, because the non-GitHub case has already returned.
            var repository = GetRepository(package);
            long repositoryId = repository.Id;

            // Newest published first, so releases[0] is the most recently published release.
            var releases = GetAllReleasesFromRepository(repositoryId)
                          .OrderByDescending(release => release.PublishedAt)
                          .ToImmutableList();
            
            // The ordering is textual, so "v9.0" sorts ahead of "v10.0".
            var tags = GetAllTagsFromRepository(repositoryId)
                      .OrderByDescending(c => c.Name)
                      .ToImmutableList();                      


            // Tests the untrimmed constraint, so only a truly empty constraint picks the newest
            // release here.
            if (string.IsNullOrEmpty(originalCommitHash) && !releases.IsEmpty) return releases[0].TagName;

            if (TryGetReleaseTagFromHash(commitHash, out var release)) return release!;


            // After the 'v' prefix, constraint 5.0 is compared as "v5.0"; a release tagged "5.0"
            // fails this test but is still found by the in-between matcher, which strips 'v' from
            // both sides.
            var selectedRelease = releases.FirstOrDefault(release => release.TagName == commitHash);

            if (selectedRelease != null) return selectedRelease.TagName;

            // Passes the constraint without its quotes; the matcher strips a leading "v" itself.
            if (TryGetReleaseTagInBetweenExistingVersions(commitHash, releases, out string closestTagName))
                return closestTagName;

            // Reached only when no release matches exactly or at or above the requested version.
            var branch = GetAllBranchesFromRepository(repositoryId)
                        .FirstOrDefault(currentBranch => currentBranch.Name == commitHash.Trim('"'));

            if (branch != null)
            {
                // With releases present, a branch constraint is pinned to the branch's current
                // head SHA when that SHA passes the hash check.
                if (releases.Count > 0 && TryGetReleaseTagFromHash(branch.Commit.Sha, out string asHash))
                    return asHash!;

                // A branch name is returned only when the repository has neither releases nor
                // tags; otherwise resolution continues with the tags.
                if (releases.IsEmpty && tags.IsEmpty) return branch.Name;
            }

            // A prefix match: "v5" selects "v5.2.1". With no releases and an empty constraint,
            // StartsWith("") is true for every tag, so the first tag in name order wins.
            var selectedFromTags = tags.FirstOrDefault(tag => tag.Name.StartsWith(commitHash) || tag.Name.StartsWith(originalCommitHash));      
            
            if (selectedFromTags != null) return selectedFromTags.Name;

            // Used when nothing matched but releases exist.
            if (releases.Count > 0) return releases[0].TagName;

            if (tags.Count > 0) return tags[0].Name;

            // "master" stands in when the repository names no default branch.
            return string.IsNullOrWhiteSpace(repository.DefaultBranch) ? "master" : repository.DefaultBranch;
        }

        /// <summary>
        /// Keyed by the repository id as a string; branches and releases below follow the same
        /// fetch-once pattern in their own caches.
        /// </summary>
        private IReadOnlyList<RepositoryTag> GetAllTagsFromRepository(long repositoryId)
        {
            if (_tagsCache.TryGetValue(repositoryId.ToString(), out IReadOnlyList<RepositoryTag> tags)) return tags;

            var allTags = Client.Repository.GetAllTags(repositoryId).Result;

            _tagsCache.Set(repositoryId.ToString(), allTags);

            return allTags;
        }

        private IReadOnlyList<Branch> GetAllBranchesFromRepository(long repositoryId)
        {
            if (_branchesCache.TryGetValue(repositoryId.ToString(), out IReadOnlyList<Branch> branches)) return branches;

            var allBranches = Client.Repository.Branch.GetAll(repositoryId).Result;

            _branchesCache.Set(repositoryId.ToString(), allBranches);

            return allBranches;
        }
        private IReadOnlyList<Release> GetAllReleasesFromRepository(long repositoryId)
        {
            if (_releasesCache.TryGetValue(repositoryId.ToString(), out IReadOnlyList<Release> releases)) return releases;

            var allReleases = Client.Repository.Release.GetAll(repositoryId).Result;

            _releasesCache.Set(repositoryId.ToString(), allReleases);

            return allReleases;
        }

        /// <summary>
        /// The "id@ref" key keeps listings for different refs of the same repository apart.
        /// </summary>
        private IReadOnlyList<RepositoryContent> GetAllReferencesByRefFromRepository(long repositoryId, string reference)
        {
            string referenceKey = $"{repositoryId}@{reference}";

            if (_contentCache.TryGetValue(referenceKey, out IReadOnlyList<RepositoryContent> allContents))
                return allContents;

            var                              result     = Client.Repository.Content.GetAllContentsByRef(repositoryId, reference);
            IReadOnlyList<RepositoryContent> allContent = result.Result;

            _contentCache.Set(referenceKey, allContent);

            return allContent;
        }

        /// <summary>
        /// The key holds the path and the ref, so the same file at two refs is stored twice.
        /// </summary>
        private byte[] GetRawContentByRefFromRepository(string                 user,
                                                        string                 repo,
                                                        RepositoryContentInfo content,
                                                        string                reference)
        {
            if (_contentCache.TryGetValue($"{user}/{repo}/{content.Path}@{reference}", out byte[] allContent)) return allContent;

            var                              result    = Client.Repository.Content.GetRawContentByRef(user, repo, content.Path, reference);
            byte[] allReferenceContents = result.Result;

            _contentCache.Set($"{user}/{repo}/{content.Path}@{reference}", allReferenceContents);

            return allReferenceContents;
        }
    }
}
