/*
 * Resolves Composer dependencies for one manifest in two flows. The old flow builds a V1 result
 * from Composer's tree and package lists, and the new flow fills an injected, shared
 * DependencyResolutionService. Each flow first runs the main IComposerService. When partial
 * results are allowed and a fallback service exists, a failed or empty first result is replaced by
 * a second run with the fallback, and a FullResults fallback after a failure is reported as
 * PartialResults. Lock files are never resolved, and the install check always asks the main
 * service, even on the fallback run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging.Logger;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Composer dependency resolver concrete.
    /// </summary>
    public sealed class ComposerDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        /// <summary>
        /// The fallback is decided once here: it exists only off Windows and only when a file is at
        /// ComposerPartialResultFallbackPath at construction time; otherwise it stays None for this
        /// object's life.
        /// </summary>
        public ComposerDependencyResolver(IComposerService composerService, ComposerPartialResultFallbackService.Factory composerPartialResultFallbackServiceFactory,
            IScanArguments scanArguments, IDependencyResolutionService dependencyResolutionService)
        {
            _scanArguments = scanArguments;
            _composerService = composerService;
            _dependencyResolutionService = dependencyResolutionService;

            var fallbackPath = !Peldera.CommandLineExecution.Utilities.OperatingSystem.IsWindows() && File.Exists(ComposerPartialResultFallbackPath)
                ? ComposerPartialResultFallbackPath
                : null;
            // The factory is called only when a path was found.
            _composerPartialResultFallbackService = !fallbackPath.IsNullOrWhitespace()
                ? Maybe<IComposerService>.Set(composerPartialResultFallbackServiceFactory(fallbackPath))
                : Maybe<IComposerService>.None;
        }

        #region Old Flow

        /// <inheritdoc />
        public DependencyResolutionResult ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            using (scope.StartNewScope("ComposerDependencyResolver"))
            {
                Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
                Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
                var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

                var result = TryResolveDependencies(_composerService, relativeFilePath, fullFilePath);

                // Both flags come from the first result, before any fallback replaces it.
                var isResultEmpty = EmptyDependencies(result);
                var hasFailure = HasDependencyResolutionFailed(result);

                // A lock file or a missing Composer gives zero dependencies, so it counts as empty
                // and starts the fallback, which returns the same status again because both checks
                // ignore the service passed in.
                if (_scanArguments.ShouldResolvePartialResults)
                {
                    if (_composerPartialResultFallbackService.HasValue && (hasFailure || isResultEmpty))
                    {
                        Logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");

                        result = TryResolveDependencies(_composerPartialResultFallbackService.Value, relativeFilePath, fullFilePath);

                        // FullResults after an earlier failure is reported as PartialResults;
                        // FullResults after an empty result stays FullResults.
                        if (hasFailure && result.DependencyResolverStatus == DependencyResolverStatus.FullResults)
                        {
                            MarkAsPartialResult(result);
                        }
                    }
                }

                return result;
            }
        }

        #endregion

        #region New Flow

        /// <inheritdoc />
        public DependencyResolutionResult ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory,
            string relativeFilePath)
        {
            using (scope.StartNewScope("ComposerDependencyResolver"))
            {
                Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
                Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
                var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

                // Each run resets the injected service, so the fallback run below starts over on
                // the same instance; the two flags are read from the first result before that
                // happens.
                var result = TryResolveDependenciesNewTree(_composerService, relativeFilePath, fullFilePath);

                var isResultEmpty = EmptyDependencies(result);
                var hasFailure = HasDependencyResolutionFailed(result);


                bool IsFallbackNeeded()
                {
                    if (_scanArguments.ShouldResolvePartialResults)
                    {
                        if (_composerPartialResultFallbackService.HasValue)
                        {
                            return hasFailure || isResultEmpty;
                        }
                    }

                    return false;
                }

                if (!IsFallbackNeeded())
                {
                    return result;
                }

                Logger.Warning($"Could not resolve {relativeFilePath} in standard way, working with fallback logic");

                // Reached only when the fallback service has a value, so .Value is set here.
                result = TryResolveDependenciesNewTree(_composerPartialResultFallbackService.Value, relativeFilePath, fullFilePath);

                if (hasFailure && result.DependencyResolverStatus == DependencyResolverStatus.FullResults)
                {
                    MarkAsPartialResult(result);
                }

                return result;
            }
        }

        #endregion

        #region IDependencyResolver

        private static bool HasDependencyResolutionFailed(DependencyResolutionResult result)
        {
            // Only FailedToResolve counts; ShouldNotBeResolved, ComposerNotAvailable and the
            // other statuses do not bring in the fallback.
            return result.DependencyResolverStatus is DependencyResolverStatus.FailedToResolve;
        }

        /// <summary>
        /// A null result counts as not empty, so on its own it does not start the fallback.
        /// </summary>
        private static bool EmptyDependencies(DependencyResolutionResult result)
        {
            return result != null && result.GetDependenciesCount() == 0;
        }

        private static void MarkAsPartialResult(DependencyResolutionResult result)
        {
            result.DependencyResolverStatus = DependencyResolverStatus.PartialResults;
        }

        /// <summary>
        /// Builds a fresh V1 result for each run; ComposerNotAvailable is the default kept when the
        /// install check fails.
        /// </summary>
        private DependencyResolutionResult TryResolveDependencies(IComposerService service, string relativeFilePath, string fullFilePath)
        {
            var result = new DependencyResolutionResultV1() {PackageManagerFile = relativeFilePath, ResolvingModuleType = ResolvingModuleType.Composer, DependencyResolverStatus = DependencyResolverStatus.ComposerNotAvailable};

            // Lock files match the supported patterns but are skipped here and reported as
            // ShouldNotBeResolved.
            if (!ShouldResolveFile(fullFilePath))
            {
                result.DependencyResolverStatus = DependencyResolverStatus.ShouldNotBeResolved;
                return result;
            }

            // Asks the main service even when the service argument is the fallback.
            if (!_composerService.IsInstalled())
            {
                Logger.Error("Composer package manager is not installed");

                return result;
            }

            try
            {
                // FullResults is set only after every dependency has been added; a throw leaves
                // the status set by the catch block.
                result.Dependencies.AddRange(ResolveFileDependencies(service, fullFilePath));
                result.DependencyResolverStatus = DependencyResolverStatus.FullResults;
            }
            catch (PackageManagerException e)
            {
                e.Log(Logger);
                result.DependencyResolverStatus = e.Status;
                result.Message = $"Composer package manager failed - {e.Message}";
            }
            catch (Exception ex)
            {
                Logger.Error("ComposerDependencyResolver failed.", ex);
                result.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                result.Message = $"ComposerDependencyResolver failed - {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Reset comes first because one injected service is used for every manifest and for the
        /// fallback run.
        /// </summary>
        private DependencyResolutionResult TryResolveDependenciesNewTree(IComposerService composerService, string relativeFilePath, string fullFilePath)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Composer);
            // ComposerNotAvailable is the default kept when the install check fails.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ComposerNotAvailable);

            if (!ShouldResolveFile(fullFilePath))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ShouldNotBeResolved);

                return _dependencyResolutionService.EndDependencyResolution();
            }

            if (!_composerService.IsInstalled())
            {
                Logger.Error("Composer package manager is not installed");

                return _dependencyResolutionService.EndDependencyResolution();
            }

            try
            {
                // The chosen service writes the dependencies straight into the shared resolution
                // service.
                composerService.ResolveDependencies(_dependencyResolutionService, fullFilePath);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
            }
            catch (PackageManagerException e)
            {
                e.Log(Logger);
                _dependencyResolutionService.SetDependencyResolverStatus(e.Status);
                _dependencyResolutionService.SetMessage($"Composer package manager failed - {e.Message}");
            }
            catch (Exception ex)
            {
                Logger.Error("ComposerDependencyResolver failed.", ex);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                _dependencyResolutionService.SetMessage($"ComposerDependencyResolver failed - {ex.Message}");
            }

            return _dependencyResolutionService.EndDependencyResolution();
        }

        #endregion

        #region IDependencyResolver

        /// <inheritdoc />
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern($"{Composer.ManifestFileName}, {Composer.LockFileName}");

        /// <inheritdoc />
        public DependencyType DependencyType => DependencyType.COMPOSER;

        #endregion

        #region Private

        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        private readonly IScanArguments _scanArguments;

        /// <summary>
        /// Checked only in the constructor.
        /// </summary>
        private const string ComposerPartialResultFallbackPath = "/bin/cx-composer-cli";
        private readonly Maybe<IComposerService> _composerPartialResultFallbackService;
        private readonly IComposerService _composerService;
        private readonly IDependencyResolutionService _dependencyResolutionService;

        /// <summary>
        /// Composer commands run in the directory that holds the manifest.
        /// </summary>
        private static IReadOnlyCollection<global::ResolvedDependencyV1> ResolveFileDependencies(IComposerService service, string composerJsonFileFullPath)
        {
            var projectDirectory = Path.GetDirectoryName(composerJsonFileFullPath);

            return ResolveDependenciesRecursively(service, projectDirectory);
        }

        /// <summary>
        /// Recursive resolution of dependencies tree using 'composer show -t' command
        /// </summary>
        private static IReadOnlyCollection<global::ResolvedDependencyV1> ResolveDependenciesRecursively(IComposerService service, string projectDirectory)
        {
            // Keyed by name and version ("name:version", as every id gets a node id of its own),
            // so a package reached through several parents is stored once.
            var allDependencies = new Dictionary<string, global::ResolvedDependencyV1>();
            var fullComposerFilePath = Path.Combine(projectDirectory, Composer.ManifestFileName);

            // The BOM is removed from the manifest before any of the three Composer calls below
            // reads it.
            service.RemoveBomEncode(fullComposerFilePath);
            // The tree gives the structure, the all-list gives a version for every package, and
            // the production list tells dev packages apart.
            var dependencyTree = service.GenerateDependencyTree(projectDirectory);
            var allList = service.GenerateAllDependencyList(projectDirectory);
            var prodList = service.GenerateProductionDependencyList(projectDirectory);

            // Every top-level tree node is marked direct; nested nodes are marked indirect.
            foreach (var dependency in dependencyTree.Dependencies)
            {
                ExtractDependenciesRecursive(dependency, allDependencies, allList, prodList, true);
            }

            // Dictionary enumeration order is not specified, so callers get the packages in no set
            // order.
            return allDependencies.Values.ToList();
        }

        private static void ExtractDependenciesRecursive(
            ComposerDependency dependency,
            Dictionary<string, global::ResolvedDependencyV1> extractedDependencies,
            ComposerListResult composerAllList,
            ComposerListResult composerProdList,
            bool isDirect)
        {
            // A tree node missing from the all-list is skipped together with its whole subtree.
            if (!composerAllList.Dependencies.Any(e => e.Name == dependency.Name))
            {
                return;
            }

            var fullDependency = composerAllList.Dependencies.First(e => e.Name == dependency.Name);

            // Dev means absent from the production list: a package found in the all-list but not
            // in the production list gets isDev true.
            var isDev = composerProdList.Dependencies.FirstOrDefault(e => e.Name == dependency.Name) == null;
            var resolvedDependency = ResolvedDependencyCreatorV1.CreateComposer(dependency.Name, fullDependency.Version, isDirect, isDev);

            foreach (var childDependency in dependency.Dependencies)
            {
                var childWithVersion = composerAllList.Dependencies.FirstOrDefault(e => e.Name == childDependency.Name);
                // Children missing from the all-list are neither linked nor visited.
                if (childWithVersion != null)
                {
                    resolvedDependency.AddChild(new ResolvedDependencyId(childDependency.Name, childWithVersion.Version));

                    ExtractDependenciesRecursive(childDependency, extractedDependencies, composerAllList, composerProdList, false);
                }
            }

            // Children are stored before their parent. A package already stored is kept when this
            // occurrence has no children in the tree and is overwritten otherwise. If A is first
            // stored as a leaf under B and later appears at the top level with children, the later
            // direct entry replaces it; a later childless occurrence leaves the first entry in
            // place.
            if (extractedDependencies.ContainsKey(resolvedDependency.Id.ToString()) && dependency.Dependencies.None())
            {
                return;
            }

            extractedDependencies[resolvedDependency.Id.ToString()] = resolvedDependency;
        }

        private static bool ShouldResolveFile(string fullFilePath)
        {
            // Case-insensitive file name match: "Composer.json" passes, "composer.lock" does not.
            var result = Path.GetFileName(fullFilePath).EqualsIgnoreCase(Composer.ManifestFileName);

            if (!result)
            {
                Logger.Debug($"{nameof(ComposerService)} skipped {fullFilePath}");
            }

            return result;
        }

        #endregion
    }
}
