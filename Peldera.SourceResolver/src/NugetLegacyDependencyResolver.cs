/*
 * Reads a legacy NuGet XML package list found by a project scan and reports each listed package as
 * a direct dependency, tagged with a standardized target framework. Both public entry points take
 * the same path: GetDirectDependenciesFromFile deserializes the file, each package is mapped to a
 * resolved dependency, and a merge step folds entries with the same name and version into one that
 * carries all their frameworks. ResolveDependencies fills a V1 result object it creates itself.
 * ResolveDependenciesNewTree writes V2 entries into the injected resolution service, which holds
 * the result between its Reset and End calls. On any exception both log it and report
 * FailedToResolve with the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver
{
    public sealed class NugetLegacyDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the in-progress result for ResolveDependenciesNewTree between its
        /// ResetDependencyResolution and EndDependencyResolution calls.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;

        public NugetLegacyDependencyResolver(IDependencyResolutionService dependencyResolutionService)
        {
            _dependencyResolutionService = dependencyResolutionService;
        }

        /// <summary>
        ///     resolves nuget legacy manifest file dependencies 
        /// </summary>
        /// <param name="baseDirectory"> the project scan base directory </param>
        /// <param name="relativeFilePath"> the nuget manifest file relative path </param>
        /// <param name="resolveOptions"> the resolving options - not in use </param>
        /// <param name="scope"> metadata collection scope - gets internal scope with current plugin name </param>
        /// <returns> dependency plugin v1 resolution result </returns>
        public DependencyResolutionResult ResolveDependencies(
            string baseDirectory,
            string relativeFilePath,
            ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            // Diagnostics from reading the file land under this child scope named after the class,
            // and the scope is disposed when the method returns on either path.
            using (IScanMetadataCollectionScope internalScope = scope.StartNewScope(nameof(NugetLegacyDependencyResolver)))
            {
                var dependencyResolutionResult = new DependencyResolutionResultV1()
                {
                    PackageManagerFile = relativeFilePath,
                    ResolvingModuleType = ResolvingModuleType.Nuget
                };

                try
                {
                    // The whole read and conversion sits inside the try, so a missing file or
                    // malformed XML becomes a FailedToResolve result and never throws to the
                    // caller.
                    string fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

                    // The file is read here because GetDirectDependenciesFromFile returns a
                    // finished collection, while the mapping below runs lazily when the merge step
                    // enumerates it. Each package becomes a direct dependency whose framework set
                    // starts with one value, the legacy-standardized form of its target framework.
                    IEnumerable<ResolvedDependencyV1> directDependencies = GetDirectDependenciesFromFile(internalScope, fullFilePath)
                        .Select(e => new ResolvedDependencyV1(
                            e.Name,
                            e.Version,
                            true,
                            e.IsDevelopment,
                            ResolvingModuleType.Nuget,
                            false,
                            false,
                            null,
                            null,
                            new HashSet<string> { NugetTargetFrameworkStandardizer.GetLegacyStandard(e.TargetFramework) }));

                    // Only the listed packages are reported and no transitive tree is built, which
                    // is why the status is PartialResults rather than FullResults.
                    dependencyResolutionResult.Dependencies.AddRange(ResolveDependenciesWithMultipleTargetFrameworksV1(directDependencies));

                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.PartialResults;
                }
                catch (Exception e)
                {
                    // The relative path is attached as log context, and the exception text is also
                    // copied into the result Message so the caller sees why resolution failed.
                    Logger.Error($"{nameof(NugetLegacyDependencyResolver)} failed.", e, new { relativeFilePath });
                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                    dependencyResolutionResult.Message = $"{nameof(NugetLegacyDependencyResolver)} failed - {e.Message}";
                }

                return dependencyResolutionResult;
            }
        }

        /// <summary>
        /// Does the same work as ResolveDependencies but takes its parameters in a different order
        /// and builds its result through the shared service instead of a local object.
        /// </summary>
        public DependencyResolutionResult ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            using (IScanMetadataCollectionScope internalScope = scope.StartNewScope(nameof(NugetLegacyDependencyResolver)))
            {
                // Clearing first keeps entries and status from a previous call on this instance
                // out of this file's result.
                _dependencyResolutionService.ResetDependencyResolution();
                _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
                _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Nuget);
                // The status starts at FailedToResolve and only moves to PartialResults after all
                // dependencies are added, so a failure partway still ends with FailedToResolve.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);

                try
                {
                    string fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

                    // Each entry gets a fresh Guid. When entries are merged, only the first
                    // entry's id is kept and later duplicates are dropped with their ids.
                    var directDependencies = GetDirectDependenciesFromFile(internalScope, fullFilePath)
                        .Select(e => new ResolvedDependencyV2(
                            Guid.NewGuid(),
                            e.Name,
                            e.Version,
                            true,
                            e.IsDevelopment,
                            ResolvingModuleType.Nuget,
                            false,
                            false,
                            null,
                            null,
                            new HashSet<string> { NugetTargetFrameworkStandardizer.GetLegacyStandard(e.TargetFramework) }));

                    // Entries are added only after merging, so the service receives each name and
                    // version pair once.
                    foreach (var directDependency in ResolveDependenciesWithMultipleTargetFrameworksV2(directDependencies))
                    {
                        _dependencyResolutionService.AddDependency(directDependency);
                    }

                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.PartialResults);
                }
                catch (Exception e)
                {
                    Logger.Error($"{nameof(NugetLegacyDependencyResolver)} failed.", e, new { relativeFilePath });
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                    _dependencyResolutionService.SetMessage($"{nameof(NugetLegacyDependencyResolver)} failed - {e.Message}");
                }

                // End is reached after both success and failure, so the service always hands back
                // a result carrying the status set above.
                return _dependencyResolutionService.EndDependencyResolution();
            }
        }

        private static IEnumerable<NugetLegacyPackage> GetDirectDependenciesFromFile(IScanMetadataCollectionScope internalScope, string fullFilePath)
        {
            // FileMode.Open throws if the file is missing, and the caller turns that exception
            // into a FailedToResolve result.
            using (var filestream = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read))
            {
                // The serializer expects the XML root to match NugetLegacyPackages, and a document
                // that does not match throws from Deserialize.
                var serializer = new XmlSerializer(typeof(NugetLegacyPackages));
                var result = (NugetLegacyPackages)serializer.Deserialize(filestream);
                // An empty or unrecognized document can give a null object or a null package list.
                // Both are recorded as a diagnostic on the child scope and then thrown, which the
                // callers turn into FailedToResolve.
                if (result?.Packages == null)
                {
                    internalScope.AddDiagnosticStringValue("fileContent", "Unexpected file contents");
                    throw new Exception("Unexpected contents in nuget legacy manifest file");
                }

                // Deserialization has finished before the stream is closed, so the returned list
                // does not depend on the open file.
                return result.Packages;
            }
        }

        /// <summary>
        /// Merges entries keyed by "name:version". For example, two entries for A 1.0 with
        /// frameworks Net45 and NetStandard20 become one A 1.0 entry whose set holds both. The
        /// first entry seen is kept and its set is changed in place, and later duplicates are
        /// discarded.
        /// </summary>
        private static IEnumerable<ResolvedDependencyV1> ResolveDependenciesWithMultipleTargetFrameworksV1(IEnumerable<ResolvedDependencyV1> resolvedDependencies)
        {
            var dictionary = new Dictionary<string, ResolvedDependencyV1>();

            foreach (ResolvedDependencyV1 dependency in resolvedDependencies)
            {
                string key = dependency.Id.Name + ":" + dependency.Id.Version;
                if (dictionary.TryGetValue(key, out ResolvedDependencyV1 existingDependency))
                {
                    foreach (string targetFramework in dependency.TargetFrameworks)
                    {
                        existingDependency.TargetFrameworks.Add(targetFramework);
                    }

                    continue;
                }

                dictionary[key] = dependency;
            }

            // ToList forces the lazy mapping upstream to run once, here, inside the caller's try
            // block.
            return dictionary.Values.ToList();
        }

        /// <summary>
        /// Same merge as the V1 version, applied to V2 entries. The id of the first entry for each
        /// key survives.
        /// </summary>
        private static IEnumerable<ResolvedDependencyV2> ResolveDependenciesWithMultipleTargetFrameworksV2(IEnumerable<ResolvedDependencyV2> resolvedDependencies)
        {
            var dictionary = new Dictionary<string, ResolvedDependencyV2>();

            foreach (ResolvedDependencyV2 dependency in resolvedDependencies)
            {
                string key = dependency.Id.Name + ":" + dependency.Id.Version;
                if (dictionary.TryGetValue(key, out ResolvedDependencyV2 existingDependency))
                {
                    foreach (string targetFramework in dependency.TargetFrameworks)
                    {
                        existingDependency.TargetFrameworks.Add(targetFramework);
                    }

                    continue;
                }

                dictionary[key] = dependency;
            }

            return dictionary.Values.ToList();
        }

        /// <summary>
        /// The scanner selects files for this resolver by the legacy manifest file name, and its
        /// type is NUGET.
        /// </summary>
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Peldera.Common.Nuget.LegacyManifestFileName);

        public DependencyType DependencyType => DependencyType.NUGET;
    }
}
