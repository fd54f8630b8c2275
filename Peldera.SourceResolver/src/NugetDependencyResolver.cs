/*
 * Turns a NuGet project file into resolved packages by asking the NuGet service for lock data and
 * walking every target framework it reports. Two entry points share the same flow:
 * ResolveDependencies builds a V1 result directly and merges packages by their resolved id, while
 * ResolveDependenciesNewTree drives the dependency resolution service, which is reset, filled and
 * then ended on each call. Both start at ShouldNotBeResolved, move to FullResults once the service
 * returns, and take the lock file's own status when frameworks are present. A
 * PackageManagerException keeps its own status, and any other exception becomes FailedToResolve
 * with a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using MoreLinq.Extensions;

namespace Peldera.SourceResolver
{
    public sealed class NugetDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
        private readonly INugetService _nugetService;
        /// <summary>
        /// Accumulates the V2 result between ResetDependencyResolution and EndDependencyResolution;
        /// one instance of it serves every ResolveDependenciesNewTree call on this resolver.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;

        public NugetDependencyResolver(INugetService nugetService, IDependencyResolutionService dependencyResolutionService)
        {
            _nugetService = nugetService;
            _dependencyResolutionService = dependencyResolutionService;
        }

        #region IDependencyResolveService

        public ScanFilePattern SupportedFilePatterns { get { return Nuget.ManifestFilePattern; } }

        public DependencyType DependencyType { get { return DependencyType.NUGET; } }

        public DependencyResolutionResult ResolveDependencies(string baseDirectory, string relativeFilePath, Model.Internal.ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            // These checks run before the try block, so anything they throw reaches the caller
            // instead of becoming FailedToResolve.
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            using (var internalScope = scope.StartNewScope("NugetDependencyResolver"))
            {
                var absoluteFilePath = Path.Combine(baseDirectory, relativeFilePath);

                var result = new DependencyResolutionResultV1
                {
                    PackageManagerFile = relativeFilePath,
                    ResolvingModuleType = ResolvingModuleType.Nuget,
                    DependencyResolverStatus = DependencyResolverStatus.ShouldNotBeResolved
                };

                // A missing NuGet tool yields the ShouldNotBeResolved status with no dependencies,
                // not a failure.
                if (!_nugetService.IsInstalled())
                {
                    Logger.Error("Nuget package manager is not installed");
                    return result;
                }

                try
                {
                    string configFile = null;
                    // Only NugetResolveOptions can carry a config file; any other options type, or
                    // an empty NugetConfigFullPath, passes null to the service.
                    if (resolveOptions is NugetResolveOptions nugetOptions)
                    {
                        configFile = nugetOptions.NugetConfigFullPath.HasValue ? nugetOptions.NugetConfigFullPath.Value : null;
                    }

                    var lockFile = _nugetService.ResolveDependencies(absoluteFilePath, internalScope, configFile);

                    // FullResults is set before the lock data is read; an empty lock file therefore
                    // still reports FullResults.
                    result.DependencyResolverStatus = DependencyResolverStatus.FullResults;
                    // When the service returns no lock file value, nothing is added and the status
                    // stays FullResults.
                    if (lockFile.HasValue)
                    {
                        if (lockFile.Value?.TargetFrameWorks != null)
                        {
                            // Keyed by ResolvedDependencyId, so a package seen under several
                            // frameworks, or both as a top-level entry and as a child, goes
                            // through AddOrMergeValue instead of being added again.
                            var allDependencies = new Dictionary<ResolvedDependencyId, ResolvedDependencyV1>();
                            lockFile.Value.TargetFrameWorks.ForEach(targetFramework =>
                            {
                                // key is the framework name and value maps package names to their
                                // lock entries for that framework; the same map is used to look up
                                // child versions.
                                var (key, value) = targetFramework;
                                internalScope.AddDiagnosticStringValue("targetFramework", key);

                                // Entries of other types are not added as top-level packages, but
                                // they can still appear as children, because the child lookup uses
                                // the unfiltered map.
                                value.Where(e => IsSupportedDependencyType(e.Value.Type))
                                    .ForEach(dependency => CreateResolvedDependencies(allDependencies, dependency.Key, dependency.Value, value, key));
                            });

                            result.Dependencies.AddRange(allDependencies.Values.EmptyIfNull());
                            // The lock file's own status replaces FullResults only when target
                            // frameworks were found.
                            result.DependencyResolverStatus = lockFile.Value.DependencyResolverStatus;
                        }
                        else
                        {
                            Logger.Warning("Lock file contains no target frameworks. probably no project contains no dependencies");
                        }
                    }
                }
                catch (PackageManagerException ex)
                {
                    ex.Log(Logger);
                    // The exception decides the status, so the caller does not see FailedToResolve
                    // for package manager failures.
                    result.DependencyResolverStatus = ex.Status;
                    result.Message = "Nuget package manager failed - " + ex.Message;
                }
                catch (Exception ex)
                {
                    Logger.Error("NugetDependencyResolver failed.", ex);
                    // Any other exception, including one thrown partway through the frameworks,
                    // discards the status set so far and reports FailedToResolve.
                    result.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                    result.Message = "NugetDependencyResolver failed - " + ex.Message;
                }

                return result;
            }
        }

        /// <summary>
        /// Same flow as ResolveDependencies, with parameters in a different order, but everything
        /// is recorded in the resolution service and every return goes through
        /// EndDependencyResolution.
        /// </summary>
        public DependencyResolutionResult ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, Model.Internal.ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            using (var internalScope = scope.StartNewScope("NugetDependencyResolver"))
            {
                // Reset comes first so state from the previous file's resolution does not carry
                // into this one.
                _dependencyResolutionService.ResetDependencyResolution();
                var absoluteFilePath = Path.Combine(baseDirectory, relativeFilePath);
                _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
                _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Nuget);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ShouldNotBeResolved);

                if (!_nugetService.IsInstalled())
                {
                    Logger.Error("Nuget package manager is not installed");
                    // Returns the service's result with ShouldNotBeResolved and no dependencies,
                    // matching the V1 early exit.
                    return _dependencyResolutionService.EndDependencyResolution();
                }

                try
                {
                    string configFile = null;
                    if (resolveOptions is NugetResolveOptions nugetOptions)
                    {
                        configFile = nugetOptions.NugetConfigFullPath.HasValue ? nugetOptions.NugetConfigFullPath.Value : null;
                    }

                    var lockFile = _nugetService.ResolveDependencies(absoluteFilePath, internalScope, configFile);

                    // Set before the lock data is read, as in V1, so a missing lock file value
                    // still reports FullResults.
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
                    // Keyed by the name:version strings built in AddAllResolvedDependenciesV2, so
                    // a package listed under two frameworks maps to one entry.
                    var allDependencies = new Dictionary<string, (ResolvedDependencyId Id, ResolvedDependencyV2 dependency)>();
                    if (lockFile.HasValue)
                    {
                        if (lockFile.Value?.TargetFrameWorks != null)
                        {
                            lockFile.Value.TargetFrameWorks.ForEach(targetFramework =>
                            {
                                var (key, value) = targetFramework;
                                internalScope.AddDiagnosticStringValue("targetFramework", key);

                                value.Where(e => IsSupportedDependencyType(e.Value.Type))
                                    .ForEach(dependency => AddAllResolvedDependenciesV2(allDependencies, dependency.Key, dependency.Value, value, key));
                            });
                            // Links are made only after every framework has been walked, so a
                            // child first seen under a later framework can still be found.
                            CreateRelationshipBetweenResolvedDependenciesV2(allDependencies);
                            // The lock file's own status replaces FullResults only when target
                            // frameworks were found, as in the V1 path.
                            _dependencyResolutionService.SetDependencyResolverStatus(lockFile.Value.DependencyResolverStatus);
                        }
                        else
                        {
                            Logger.Warning("Lock file contains no target frameworks. probably no project contains no dependencies");
                        }
                    }
                }
                catch (PackageManagerException ex)
                {
                    ex.Log(Logger);
                    _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                    _dependencyResolutionService.SetMessage("Nuget package manager failed - " + ex.Message);
                }
                catch (Exception ex)
                {
                    // Unlike the V1 path, this log names the file and the resolver type.
                    Logger.Error($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(NugetDependencyResolver)}", ex);
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                    _dependencyResolutionService.SetMessage("NugetDependencyResolver failed - " + ex.Message);
                }

                return _dependencyResolutionService.EndDependencyResolution();
            }
        }
        #endregion

        /// <summary>
        /// Lock entries of any other NugetDependencyType are dropped as top-level packages.
        /// </summary>
        private static bool IsSupportedDependencyType(NugetDependencyType dependencyType)
        {
            return dependencyType == NugetDependencyType.Direct || dependencyType == NugetDependencyType.Transitive;
        }

        /// <summary>
        /// Creates the package as direct or not from its lock type, tagged with GetStandard of the
        /// framework, then one non-direct child for each listed dependency found in the same
        /// framework's map. For example, A depending on B yields A holding B's id at B's resolved
        /// version, and both go through AddOrMergeValue, child first.
        /// </summary>
        private void CreateResolvedDependencies(Dictionary<ResolvedDependencyId, ResolvedDependencyV1> allResolvedDependencies, string dependencyName, ProjectLockFileDependency lockFileDependency, Dictionary<string, ProjectLockFileDependency> projectLockFileDependencies, string targetFramework)
        {
            var resolvedDependency = ResolvedDependencyCreatorV1.CreateNuget(dependencyName, lockFileDependency.Version, lockFileDependency.Type == NugetDependencyType.Direct, new HashSet<string> { NugetTargetFrameworkStandardizer.GetStandard(targetFramework) });

            lockFileDependency.Dependencies
                .EmptyIfNull()
                .ForEach(e =>
                {
                    // Only the child's name is used; its version comes from the framework's own
                    // entry for that package, not from the value listed under the parent.
                    var (name, _) = e;
                    // The key match ignores case, so the map is scanned rather than indexed; when
                    // no key matches, FirstOrDefault yields a default pair whose Value is null,
                    // which the next check catches.
                    var dependency = projectLockFileDependencies.FirstOrDefault(entry => entry.Key.EqualsIgnoreCase(name)).Value;
                    if (dependency == null)
                    {
                        return;
                    }

                    var childDependency = ResolvedDependencyCreatorV1.CreateNuget(name, dependency.Version, false, new HashSet<string> { NugetTargetFrameworkStandardizer.GetStandard(targetFramework) });
                    resolvedDependency.AddChild(childDependency.Id);
                    allResolvedDependencies.AddOrMergeValue(childDependency);
                });

            allResolvedDependencies.AddOrMergeValue(resolvedDependency);
        }

        /// <summary>
        /// Registers every collected package with the service, then adds a child link for each
        /// child id that resolves to a package in the map.
        /// </summary>
        private void CreateRelationshipBetweenResolvedDependenciesV2(IDictionary<string, (ResolvedDependencyId Id, ResolvedDependencyV2 dependency)> allDependencies)
        {
            foreach (var (_, dependency) in allDependencies)
            {
                var resolvedDependency = dependency.dependency;
                var children = resolvedDependency.Children;

                _dependencyResolutionService.AddDependency(resolvedDependency);

                children.ForEach(e =>
                {
                    // The child is looked up by its ToString() form; a missing key leaves child as
                    // the default tuple with null members, so the link is skipped.
                    allDependencies.TryGetValue(e.ToString(), out var child);
                    if (child.Id != null && child.dependency != null)
                    {
                        _dependencyResolutionService.AddChildDependency(resolvedDependency, child.dependency);
                    }
                });
            }
        }

        /// <summary>
        /// Builds a V2 node with a fresh Guid and records child ids by name and resolved version;
        /// the map key joins name and version, so package A whose version renders as 1.0.0 gets the
        /// key A:1.0.0.
        /// </summary>
        private void AddAllResolvedDependenciesV2(IDictionary<string, (ResolvedDependencyId Id, ResolvedDependencyV2 dependency)> allDependencies, string dependencyName, ProjectLockFileDependency lockFileDependency, Dictionary<string, ProjectLockFileDependency> projectLockFileDependencies, string targetFramework)
        {
            var id = dependencyName + ":" + lockFileDependency.Version;
            var resolvedDependency = ResolvedDependencyCreatorV2.CreateNuget(Guid.NewGuid(), dependencyName, lockFileDependency.Version, lockFileDependency.Type == NugetDependencyType.Direct, new HashSet<string> { NugetTargetFrameworkStandardizer.GetStandard(targetFramework) });
            lockFileDependency.Dependencies
                .EmptyIfNull()
                .ForEach(e =>
                {
                    var (name, _) = e;
                    var dependency = projectLockFileDependencies.FirstOrDefault(entry => entry.Key.EqualsIgnoreCase(name)).Value;
                    if (dependency == null)
                    {
                        return;
                    }

                    // Children missing from this framework's map were skipped above, so no child
                    // id points at a package the lock file does not list for this framework.
                    resolvedDependency.Children.Add(new ChildDependencyId(name, dependency.Version));
                });

            // The first framework to report a package keeps its node, Guid and direct flag; a
            // later one adds only its standardized framework name and any child ids not yet
            // present, and its newly built node is dropped.
            if (!allDependencies.ContainsKey(id))
            {
                allDependencies[id] = (resolvedDependency.Id, resolvedDependency);
            }
            else
            {
                var existingDependency = allDependencies[id].dependency;
                existingDependency.TargetFrameworks.Add(NugetTargetFrameworkStandardizer.GetStandard(targetFramework));
                existingDependency.Children.AddRange(resolvedDependency.Children.Except(existingDependency.Children));
            }
        }
    }
}
