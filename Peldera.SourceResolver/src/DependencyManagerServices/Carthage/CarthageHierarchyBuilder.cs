/*
 * Turns Cartfile text into a dependency tree inside the caller's IDependencyResolutionService by
 * walking each listed package recursively. Children come from the package's local checkout under
 * Carthage/Checkouts when that directory exists; otherwise the package downloader supplies them. A
 * per-call dictionary keyed by repository type and URL lets repeated packages reuse one node. The
 * service reference and that dictionary are instance state set at the start of BuildHierarchy,
 * which the recursive methods then rely on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.DTO.Enum;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.Extensions;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices;

namespace Peldera.SourceResolver.DependencyManagerServices.Carthage
{
    public sealed class CarthageHierarchyBuilder : ICarthageHierarchyBuilder
    {
        private readonly ICarthagePackageDownloaderService _packageDownloaderService;
        /// <summary>
        /// Assigned on each BuildHierarchy call, and read by the recursive methods instead of being
        /// passed down.
        /// </summary>
        private IDependencyResolutionService _dependencyResolutionService;
        private static string Cartfile => "Cartfile";
        private static string CartfileResolved => "Cartfile.resolved";
        private static string CartfilePrivate => "Cartfile.private";
        /// <summary>
        /// Combined once; relative to whichever project path it is joined with, e.g.
        /// "Carthage/Checkouts" on Unix.
        /// </summary>
        private static string CarthageCheckouts { get; } =  Path.Combine("Carthage", "Checkouts");
        
        /// <summary>
        /// Keyed by repository type plus URL, so a package reached along several paths maps to one
        /// node. It is emptied for each manifest, whose nodes alone it holds.
        /// </summary>
        private readonly IDictionary<string, ResolvedDependencyV2> _resolvedDeps =
            new ConcurrentDictionary<string, ResolvedDependencyV2>();
        
        public CarthageHierarchyBuilder(ICarthagePackageDownloaderService packageDownloaderService)
        {
            _packageDownloaderService = packageDownloaderService;
        }
        
        public void BuildHierarchy(IDependencyResolutionService dependencyResolutionService,
            CarthageProjectFilesContent projectFilesContent)
        {
            _dependencyResolutionService = dependencyResolutionService;
            // Clearing first keeps nodes from a previous manifest from being merged into this
            // tree.
            _resolvedDeps.Clear();
            var projectPath = projectFilesContent.ProjectPath;
            var cartFileContent = projectFilesContent.CartfileContent;
            var cartfilePrivateContent = projectFilesContent.CartfilePrivateContent;
            var cartfileResolvedContent = projectFilesContent.CartfileResolvedContent;
            
            /*
             * If CartfileResolved is present, we should ignore CartFile.
             */
            if (!string.IsNullOrWhiteSpace(cartfileResolvedContent))
            {
                ProcessManifestFile(projectPath, cartfileResolvedContent, CartfileResolved);
            }
            else
            {
                ProcessManifestFile(projectPath, cartFileContent, Cartfile);
            }

            // Cartfile.private is processed in addition to whichever main manifest was chosen, so
            // its packages become further roots.
            if (!string.IsNullOrWhiteSpace(cartfilePrivateContent))
            {
                ProcessManifestFile(projectPath, cartfilePrivateContent, CartfilePrivate);
            }
        }

        private bool PackageAlreadyDownloaded(string projectPath, CarthagePackage package, out string downloadedPath)
        {
            // downloadedPath is set even when the directory is absent, because the downloader
            // receives it as the target location.
            downloadedPath = Path.Combine(projectPath, CarthageCheckouts, package.FolderPath());
            // A checkout is a directory; without one the package goes to the downloader.
            return Directory.Exists(downloadedPath);
        }

        /// <summary>
        /// Returns null only for a missing directory; a missing manifest file inside it is read as
        /// an empty string.
        /// </summary>
        private CarthageProjectFilesContent GetProjectFilesContent(string localPath)
        {
            if (!Directory.Exists(localPath)) return null;

            var cartfilePrivateContent = GetContents(Path.Combine(localPath, CartfilePrivate));
            var cartfileResolvedContent = GetContents(Path.Combine(localPath, CartfileResolved));
            var cartfileContent = GetContents(Path.Combine(localPath, Cartfile));
            return new CarthageProjectFilesContent(localPath, cartfileContent, cartfilePrivateContent, cartfileResolvedContent);
        }

        private static string GetContents(string localPath)
        {
            return !File.Exists(localPath) ? string.Empty : File.ReadAllText(localPath);
        }

        /// <summary>
        /// Unlike BuildHierarchy, which skips Cartfile when Cartfile.resolved exists, this returns
        /// one manifest for every non-empty file of a checkout. The file name sets the package
        /// origin of each.
        /// </summary>
        private static IEnumerable<CarthageManifestFile> GetLocalFilesManifest(
            CarthageProjectFilesContent filesContent)
        {
            var manifestsFiles = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(filesContent.CartfileResolvedContent))
                manifestsFiles[CartfileResolved] = filesContent.CartfileResolvedContent;

            if (!string.IsNullOrEmpty(filesContent.CartfilePrivateContent))
                manifestsFiles[CartfilePrivate] = filesContent.CartfilePrivateContent;

            if (!string.IsNullOrEmpty(filesContent.CartfileContent))
                manifestsFiles[Cartfile] = filesContent.CartfileContent;

            return manifestsFiles.Select(entry =>
                entry.Value.ToCarthagePackageManifestFile(entry.Key.ToCarthagePackageOrigin(), ManifestOrigin.FileSystem, entry.Key));
        }

        /// <summary>
        /// Receives the cartfile contents and begins a recursively package resolution process and builds
        /// a dependency tree instance containing all references needed as ResolvedDependencyV2 instances
        /// </summary>
        /// <param name="projectPath">The project path</param>
        /// <param name="cartfileContent">The manifest file content</param>
        /// <param name="filename">The manifest file name</param>
        private void ProcessManifestFile(string projectPath, string cartfileContent, string filename)
        {
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Carthage);
            var dependencies = cartfileContent.ToCarthagePackageManifestFile(filename.ToCarthagePackageOrigin(), ManifestOrigin.FileSystem, filename);
            
            // Each package parsed from the top-level manifest starts a root with no parent.
            foreach (var package in dependencies.ToList())
            {
                RecursiveBuildDependenciesTree(package, projectPath);
            }
        }
        private void RecursiveBuildDependenciesTree(CarthagePackage package, string projectPath,
            ResolvedDependencyV2 parent = null)
        {
            var isParentNull = parent is null;
            var isPrivatePackage = package.Origin == PackageOrigin.Private;

            // The node is built first, then replaced by an existing one when the same type and URL
            // were already seen, so repeated packages share one node.
            var resolvedDependency = package.ToResolvedDependencyV2(isParentNull, isPrivatePackage);
            if (TryGetEquivalentDependency(package, out var equivalentDependency))
            {
                resolvedDependency = equivalentDependency;
            }
            else
            {
                AddResolvedDependency(package, resolvedDependency);
            }
            
            // AddDependency runs on every visit, including visits that reused an existing node. A
            // repeat visit with a new parent then also gains a child edge below.
            _dependencyResolutionService.AddDependency(resolvedDependency);

            if (!isParentNull)
                _dependencyResolutionService.AddChildDependency(parent, resolvedDependency);
            
            switch (package.RepositoryType)
            {
                case PackageRepositoryType.Git:
                case default(PackageRepositoryType):
                    if (!package.Url.Trim('"').StartsWith("https://github.com/"))
                    {
                        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PartialResults);
                    }
                    break;
            }

            // Each returned manifest contributes its packages as children of this node; ToList
            // materialises the manifests before recursing.
            foreach (var nextManifestFiles in GetManifestDependencies(package, projectPath).ToList())
            {
                foreach (var nextPackage in nextManifestFiles)
                {
                    var packageName = resolvedDependency.Id.Name;
                    // Takes the text after the last ':' of the node's name; with no ':'
                    // LastIndexOf gives -1, so the whole name is used. For example, "a:b" gives
                    // "b".
                    var libName = packageName[(packageName.LastIndexOf(':') + 1)..];
                    // The child's own checkouts are then looked up nested inside this package's
                    // checkout, e.g. <project>/Carthage/Checkouts/b/Carthage/Checkouts.
                    var newProjectPath = Path.Combine(projectPath, CarthageCheckouts, libName);
                    RecursiveBuildDependenciesTree(nextPackage, newProjectPath, resolvedDependency);
                }
            }
        }

        private static string GetPackageGenericIdentifier(CarthagePackage package)
        {
            return package.RepositoryType.ToString() + ":" + package.Url.Trim('"');
        }

        private bool TryGetEquivalentDependency(CarthagePackage package, out ResolvedDependencyV2 dependency)
        {
            return _resolvedDeps.TryGetValue(GetPackageGenericIdentifier(package), out dependency);
        }

        private void AddResolvedDependency(CarthagePackage package, ResolvedDependencyV2 dependency)
        {
            _resolvedDeps[GetPackageGenericIdentifier(package)] = dependency;
        }

        private IEnumerable<CarthageManifestFile> GetManifestDependencies(CarthagePackage package, string projectPath)
        {
            
            if (PackageAlreadyDownloaded(projectPath, package, out var downloadedPath))
            {
                return GetLocalFilesManifest(GetProjectFilesContent(downloadedPath));
            }
            
            // Reached when no local checkout exists; downloadedPath is the checkout path built
            // above.
            return _packageDownloaderService.CollectInformationFromPackageReference(package, downloadedPath);
        }
    }
}
