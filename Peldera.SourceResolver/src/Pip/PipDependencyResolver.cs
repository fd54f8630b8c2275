/*
 * Resolves a Python requirements file into dependency results by picking the first installed pip
 * tool among the configured Python versions and running it on the file. Both entry points share
 * that selection. ResolveDependencies fills and returns a DependencyResolutionResultV1 itself,
 * while ResolveDependenciesNewTree drives the injected resolution service through reset, setter
 * calls and EndDependencyResolution. In both, a resolved package whose name appears in the
 * requirements file is marked direct, and the status becomes partial or full from the flag the pip
 * service returns. Failures are turned into a status and message rather than thrown, and the
 * chosen pip service is disposed once resolution ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using ResolveOptions = Peldera.SourceResolver.Model.Internal.ResolveOptions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pip;

using ResolveResult = Peldera.SourceResolver.DependencyServiceResolutionResult<Peldera.SourceResolver.PipTextTreeRow>;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// Represents a Pip dependency resolver.
    /// </summary>
    public sealed class PipDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        private static readonly Logging.Abstractions.Interfaces.IExtendedLogger Logger =
            Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by Python version. GetPipConfigs looks up each version from the options here in
        /// priority order, so every version a caller lists needs a registered factory.
        /// </summary>
        private readonly Autofac.Features.Indexed.IIndex<PythonVersion, IPipServiceFactory> _pipServiceFactories;
        /// <summary>
        /// Used only by ResolveDependenciesNewTree, which builds its whole result inside this
        /// service. Because one instance is shared across calls, the reset at the start of each
        /// call keeps one file's dependencies out of the next.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;

        /// <inheritdoc />
        public ScanFilePattern SupportedFilePatterns => Common.Pip.PipRequirementsScanPattern;

        public DependencyType DependencyType => DependencyType.PYTHON;

        public PipDependencyResolver(
            Autofac.Features.Indexed.IIndex<PythonVersion, IPipServiceFactory> pipServiceFactories,
            IDependencyResolutionService dependencyResolutionService)
        {
            _pipServiceFactories = pipServiceFactories;
            _dependencyResolutionService = dependencyResolutionService;
        }

        /// <inheritdoc />
        public DependencyResolutionResult ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            // Diagnostics recorded below go into a child scope named after this resolver, and the
            // scope is disposed when the method returns.
            using var internalScope = scope.StartNewScope(nameof(PipDependencyResolver));

            var fullRequirementsFilePath = Path.Combine(baseDirectory, relativeFilePath);

            // The status starts as PipNotAvailable, so when no pip tool is found this object is
            // returned unchanged, with that status and no dependencies.
            var dependencyResolutionResult = new DependencyResolutionResultV1
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.Pip,
                DependencyResolverStatus = DependencyResolverStatus.PipNotAvailable
            };

            // Stays null when no tool is found or when resolution throws; null selects the
            // plain-result branch at the return below.
            ResolveResult resolvedDependencies = null;
            // GetPipConfigs returns a null service paired with the default version when nothing is
            // installed, so selectedVersion is only read inside the non-null branch.
            var (dependencyManager, selectedVersion) = GetPipConfigs(internalScope, resolveOptions);
            
            if (dependencyManager != null)
            {
                internalScope.AddDiagnosticStringValue("pythonSelectedVersion", selectedVersion.ToString());

                try
                {
                    resolvedDependencies = dependencyManager.ResolveDependencies(fullRequirementsFilePath, internalScope);
                }
                catch (PackageManagerException exp)
                {
                    // A package manager failure carries its own status, which is copied onto the
                    // result so the caller sees that specific reason instead of FailedToResolve.
                    exp.Log(Logger);

                    dependencyResolutionResult.DependencyResolverStatus = exp.Status;
                    dependencyResolutionResult.Message = "Pip package manager failed - " + exp.Message;
                }
                catch (Exception e)
                {
                    Logger.Error("PipDependencyResolver failed.", e);
                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                    dependencyResolutionResult.Message = "PipDependencyResolver failed - " + e.Message;
                }
            }
            else
            {
                Logger.Error("No Pip package manager is installed");
            }

            try
            {
                // Only a successful resolution is post-processed. Otherwise the result returns as
                // it stands, with the status from a catch block or the initial PipNotAvailable.
                return resolvedDependencies is not null
                    ? PrepareDependencyResolutionResult(resolvedDependencies, fullRequirementsFilePath, dependencyResolutionResult)
                    : dependencyResolutionResult;
            }
            finally
            {
                // This runs after PrepareDependencyResolutionResult has finished, so the service
                // is released only once the result is built. The null check covers the case where
                // no tool was installed.
                dependencyManager?.Dispose();
            }
        }

        public DependencyResolutionResult ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope(nameof(PipDependencyResolver));
            var fullRequirementsFilePath = Path.Combine(baseDirectory, relativeFilePath);


            // The reset must come first, because the shared service still holds the previous
            // call's state. The setters then fix the file, module type and an initial
            // PipNotAvailable status.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Pip);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PipNotAvailable);

            var (dependencyManager, selectedVersion) = GetPipConfigs(internalScope, resolveOptions);
            if (dependencyManager == null)
            {
                Logger.Error("No Pip package manager is installed");
                // This path returns null, not an ended result, so the caller gets no result object
                // for this file.
                return null;
            }

            {
                internalScope.AddDiagnosticStringValue("pythonSelectedVersion", selectedVersion.ToString());


                try
                {
                    var (resolvedDependencies, isSuccessPartialDependenciesGraphResolve) = dependencyManager.ResolveDependencies(fullRequirementsFilePath, internalScope);

                    // Converts the pip text-tree rows into dependency nodes held by the resolution
                    // service; direct marking below works on those nodes.
                    TextTreeDependencyResolverV2<PipTextTreeRow>.ResolveTreeDependencies(resolvedDependencies, _dependencyResolutionService);
                    _dependencyResolutionService.SetDependencyResolverStatus(isSuccessPartialDependenciesGraphResolve
                        ? DependencyResolverStatus.PartialResults
                        : DependencyResolverStatus.FullResults);

                    // A dependency is direct when its Id.Name is listed in the requirements file.
                    // For example, a file listing requests marks requests direct, while its
                    // transitive packages stay indirect unless they are also listed. The HashSet
                    // uses the default case-sensitive string comparer, so names must be spelled
                    // identically on both sides.
                    var requirementsPackagesNames = RequirementsParser.GetPackageNames(fullRequirementsFilePath).ToHashSet();
                    // Mark Dependency As Direct
                    _dependencyResolutionService.MarkDependenciesAsDirect(resolvedDependency =>
                        requirementsPackagesNames.Contains(resolvedDependency.Id.Name));
                }
                catch (PackageManagerException ex)
                {
                    ex.Log(Logger);
                    _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                    _dependencyResolutionService.SetMessage("Pip package manager failed - " + ex.Message);
                }
                catch (Exception e)
                {
                    Logger.Error("PipDependencyResolver failed.", e);
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                    _dependencyResolutionService.SetMessage("Pip package manager failed - " + e.Message);
                }
                finally
                {
                    // Disposed in finally so the pip tool is released whether resolution succeeds,
                    // fails with a known status, or throws anything else.
                    dependencyManager.Dispose();
                }
            }

            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// Tries each Python version in priority order and returns the first pip service that
        /// reports itself installed; ownership of that service passes to the caller, which disposes
        /// it. For example, with the default order V3 then V2 and only V2 present, the V3 service
        /// is created, found missing and disposed, and (V2 service, V2) is returned. If no version
        /// is installed, the result is (null, DefaultPythonVersion).
        /// </summary>
        private (IPipService dependencyManager, PythonVersion selectedVersion) GetPipConfigs(
            IScanMetadataCollectionScope internalScope,
            ResolveOptions resolveOptions)
        {
            // The cast assumes the options are PipResolveOptions; any other ResolveOptions subtype
            // throws InvalidCastException here.
            var resolvePythonVersions = ((PipResolveOptions)resolveOptions).VersionsByPriority;
            internalScope.AddDiagnosticNumericValue("resolveVersionsCount", resolvePythonVersions.Count());

            foreach (var pythonVersion in resolvePythonVersions)
            {
                var pipService = _pipServiceFactories[pythonVersion].Create();
                if (pipService.IsInstalled())
                {
                    return (pipService, pythonVersion);
                }

                Logger.Info($"No installed tool was found for Python {pythonVersion}, trying the fallback...");
                // Each service that is not installed is disposed before the next version is tried,
                // so only the returned service stays alive.
                pipService.Dispose();
            }

            return (null, PipResolveOptions.DefaultPythonVersion);
        }

        /// <summary>
        /// Builds the result for the first entry point. It marks listed packages direct, appends
        /// them to the result, and sets the status from the partial-graph flag.
        /// </summary>
        private static DependencyResolutionResult PrepareDependencyResolutionResult(ResolveResult resolvedDependencies, string fullRequirementsFilePath,
            DependencyResolutionResultV1 dependencyResolutionResult)
        {
            var requirementsPackagesNames = RequirementsParser.GetPackageNames(fullRequirementsFilePath).ToHashSet();
            var (resolvedDependenciesTree, isSuccessPartialDependenciesGraphResolve) = resolvedDependencies;
            var root = TextTreeDependencyResolver<PipTextTreeRow>.ResolveTreeDependencies(resolvedDependenciesTree).EmptyIfNull();
            foreach (var pkg in root)
            {
                if (requirementsPackagesNames.Contains(pkg.Id.Name))
                {
                    pkg.IsDirect = true;
                }
            }

            dependencyResolutionResult.Dependencies.AddRange(root);
            // A true flag means pip resolved only part of the graph, so the dependencies added
            // above are reported as PartialResults.
            dependencyResolutionResult.DependencyResolverStatus = isSuccessPartialDependenciesGraphResolve
                ? DependencyResolverStatus.PartialResults
                : DependencyResolverStatus.FullResults;

            return dependencyResolutionResult;
        }
    }
}
