/*
 * Resolves the dependencies of one Bower manifest by asking the IBowerService for a text
 * dependency tree, in two flows. ResolveDependencies builds a V1 result and fills its dependency
 * list from the parsed tree. ResolveDependenciesNewTree records status and messages on a fresh
 * DependencyResolutionService and hands the rows to the V2 tree resolver. Both first call
 * CheckPreRequisites and return early when Bower is missing, then run Bower in the manifest's
 * directory with the configuration path from BowerResolveOptions. In both flows IsPartialResults
 * is asked only after ResolveDependencyTree, and any exception becomes a status and a message
 * instead of leaving the method.
 */
using System;
using System.IO;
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
    /// Bower dependency resolver concrete.
    /// </summary>
    public sealed class BowerDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        /// <summary>
        /// Shared by both flows and by CheckPreRequisites for the install check, the tree run and
        /// the partial-results flag.
        /// </summary>
        private readonly IBowerService _bowerService;

        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        public BowerDependencyResolver(IBowerService bowerService)
        {
            _bowerService = bowerService;
        }

        #region Old Dependency Resolution Flow

        #region IDependencyResolver

        /// <inheritdoc />
        public DependencyResolutionResult ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            // The scope wraps every path through the method, early returns included, and is
            // disposed when the method leaves.
            using (scope.StartNewScope("BowerDependencyResolver"))
            {
                // Only the directory of this path is used: base "/repo" and relative
                // "web/bower.json" give "/repo/web/bower.json", so Bower runs in "/repo/web".
                var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

                // The cast holds because CheckPreRequisites, with v1 left at its default of true,
                // builds a DependencyResolutionResultV1.
                var result = (DependencyResolutionResultV1) CheckPreRequisites(baseDirectory, relativeFilePath);
                // A missing Bower install comes back as BowerNotAvailable and is returned as is, so
                // the package manager is never called.
                if (result == null || result.DependencyResolverStatus == DependencyResolverStatus.BowerNotAvailable)
                {
                    return result;
                }

                // Checked after the install check, so a missing Bower is reported even when the
                // options are of another type.
                Ensure.That($"{nameof(resolveOptions)} is not {nameof(BowerResolveOptions)}", resolveOptions is BowerResolveOptions);
                var bowerResolveOptions = resolveOptions as BowerResolveOptions;

                try
                {
                    var baseDirPath = Path.GetDirectoryName(fullFilePath);
                    // The ?. guard yields null only when the options are null; a
                    // BowerResolveOptions built without a path passes an empty string, since its
                    // constructor turns null into empty.
                    var treeRows = _bowerService.ResolveDependencyTree(workingDirectory: baseDirPath, bowerrcFilePath: bowerResolveOptions?.ConfigFilePath);

                    var rootDependencyTree = TextTreeDependencyResolver<BowerTextTreeRow>.ResolveTreeDependencies(treeRows);
                    // A null tree adds nothing, leaving the result with no dependencies.
                    result.Dependencies.AddRange(rootDependencyTree.EmptyIfNull());

                    // Reached only when tree building did not throw; this replaces the FullResults
                    // status set by CheckPreRequisites.
                    var status = _bowerService.IsPartialResults() ? DependencyResolverStatus.PartialResults : DependencyResolverStatus.FullResults;
                    result.DependencyResolverStatus = status;
                }
                catch (PackageManagerException e)
                {
                    e.Log(Logger);
                    // The exception carries the status to report, so package-manager failures can
                    // end with a status other than the generic FailedToResolve set below.
                    result.DependencyResolverStatus = e.Status;
                    result.Message = $"Bower package manager failed - {e.Message}";
                }
                catch (Exception ex)
                {
                    Logger.Error("BowerDependencyResolver failed.", ex);
                    // Any other exception is reported as FailedToResolve, with its message kept on
                    // the result.
                    result.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                    result.Message = $"BowerDependencyResolver failed - {ex.Message}";
                }

                return result;
            }
        }

        #endregion

        #endregion

        #region New Dependency Resolution Flow

        #region IDependencyResolver

        /// <summary>
        /// Same steps as ResolveDependencies, but state lives on a DependencyResolutionService, and
        /// the returned result comes either from the V2 tree resolver or from
        /// EndDependencyResolution.
        /// </summary>
        public DependencyResolutionResult ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            using (scope.StartNewScope("BowerDependencyResolver"))
            {
                var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

                // Passing false builds a V2 result; only its status is read here, and it is never
                // returned.
                var result = CheckPreRequisites(baseDirectory, relativeFilePath, false);

                // A new service per call, so this flow shares no resolution state between
                // manifests.
                var dependencyResolutionService = new DependencyResolutionService();
                // Reset comes before the setters that describe this file and module type.
                dependencyResolutionService.ResetDependencyResolution();
                dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
                dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Bower);
                // FailedToResolve is the starting status, so any path that does not set another one
                // ends as FailedToResolve.
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);

                if (result == null || result.DependencyResolverStatus == DependencyResolverStatus.BowerNotAvailable)
                {
                    // The prerequisite result is dropped, so its BowerNotAvailable status has to
                    // be copied onto the service before ending.
                    dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.BowerNotAvailable);

                    return dependencyResolutionService.EndDependencyResolution();
                }

                Ensure.That($"{nameof(resolveOptions)} is not {nameof(BowerResolveOptions)}", resolveOptions is BowerResolveOptions);
                var bowerResolveOptions = resolveOptions as BowerResolveOptions;

                try
                {
                    var baseDirPath = Path.GetDirectoryName(fullFilePath);
                    var treeRows = _bowerService.ResolveDependencyTree(workingDirectory: baseDirPath, bowerrcFilePath: bowerResolveOptions?.ConfigFilePath);

                    // Status is set before the tree is resolved because the V2 resolver, handed
                    // this same service, produces the returned result; EndDependencyResolution
                    // below is reached only after a caught exception.
                    var status = _bowerService.IsPartialResults() ? DependencyResolverStatus.PartialResults : DependencyResolverStatus.FullResults;
                    dependencyResolutionService.SetDependencyResolverStatus(status);

                    return TextTreeDependencyResolverV2<BowerTextTreeRow>.ResolveTreeDependencies(treeRows, dependencyResolutionService);
                }
                catch (PackageManagerException e)
                {
                    e.Log(Logger);
                    // Status and message go on the service and reach the caller through
                    // EndDependencyResolution after the catch blocks.
                    dependencyResolutionService.SetDependencyResolverStatus(e.Status);
                    dependencyResolutionService.SetMessage($"Bower package manager failed - {e.Message}");
                }
                catch (Exception ex)
                {
                    Logger.Error("BowerDependencyResolver failed.", ex);
                    dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                    dependencyResolutionService.SetMessage($"BowerDependencyResolver failed - {ex.Message}");
                }

                return dependencyResolutionService.EndDependencyResolution();
            }
        }

        #endregion

        #endregion

        #region Private

        #region IDependencyResolver

        /// <inheritdoc/>
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Peldera.Common.Bower.ManifestFileName);

        /// <inheritdoc />
        public DependencyType DependencyType => DependencyType.BOWER;

        #endregion

        /// <summary>
        /// Returns BowerNotAvailable when Bower is not installed and FullResults otherwise; v1 picks
        /// the result type, V1 or V2.
        /// </summary>
        private DependencyResolutionResult CheckPreRequisites(string baseDirectory, string relativeFilePath, bool v1 = true)
        {
            // Blank paths fail here, before Bower is queried.
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            DependencyResolutionResult result;
            if (v1)
            {
                // Starting at BowerNotAvailable lets the not-installed branch return the result
                // unchanged.
                result = new DependencyResolutionResultV1() {PackageManagerFile = relativeFilePath, ResolvingModuleType = ResolvingModuleType.Bower, DependencyResolverStatus = DependencyResolverStatus.BowerNotAvailable};
            }
            else
            {
                result = new DependencyResolutionResultV2(null, null)
                {
                    PackageManagerFile = relativeFilePath, ResolvingModuleType = ResolvingModuleType.Bower, DependencyResolverStatus = DependencyResolverStatus.BowerNotAvailable
                };
            }

            if (!_bowerService.IsInstalled())
            {
                Logger.Error("Bower package manager is not installed");

                return result;
            }

            // FullResults here only means the prerequisites are met; callers replace it once
            // resolution runs.
            result.DependencyResolverStatus = DependencyResolverStatus.FullResults;

            return result;
        }
        #endregion
    }
}
