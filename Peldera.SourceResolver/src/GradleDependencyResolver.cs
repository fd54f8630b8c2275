/*
 * Resolves Gradle dependencies for one build file. It saves the file's text, rewrites it with the
 * deprecated-methods preprocessor, runs Gradle for the root project and each listed module, and
 * turns the combined text-tree rows into dependencies. ResolveDependencies builds a V1 result
 * itself and falls back when the status is FailedToResolve. ResolveDependenciesNewTree reports
 * through the shared resolution service and falls back when a PackageManagerException is thrown.
 * In both paths a fallback first saves the module build files, so the finally blocks can write
 * every saved file back. The _isFallingBack field limits the new-tree path to one fallback at a
 * time.
 */
using Autofac.Features.Indexed;
using Peldera.Common;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependencyManagerServices.Gradle;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using Path = System.IO.Path;
using File = System.IO.File;

namespace Peldera.SourceResolver
{
    public sealed class GradleDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IGradleService _gradleService;
        private readonly IGradleFallbackService _fallbackService;
        private readonly IScanArguments _scanArguments;
        private readonly IPreProcessor _deprecatedMethodsPreProcessor;
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// True only while TryToFallback runs. GenerateDependencyTree's exception filter reads it,
        /// so a failure inside the fallback run propagates instead of starting another fallback.
        /// </summary>
        private bool _isFallingBack;

        public GradleDependencyResolver(IGradleService gradleService, IGradleFallbackService fallbackService,
            IIndex<string, IPreProcessor> preProcessors,
            IScanArguments scanArguments, IDependencyResolutionService dependencyResolutionService)
        {
            _gradleService = gradleService;
            _fallbackService = fallbackService;
            _scanArguments = scanArguments;
            // Keyed lookup done once at construction; the key is the class name of
            // DeprecatedMethodsPreProcessor.
            _deprecatedMethodsPreProcessor = preProcessors[nameof(DeprecatedMethodsPreProcessor)];
            _dependencyResolutionService = dependencyResolutionService;
        }

        /// <summary>
        /// Both manifest names are joined into one comma-separated pattern string, and each get
        /// builds a new object.
        /// </summary>
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Gradle.ManifestFileName+ "," + Peldera.Common.Gradle.ManifestExtensionFileName);

        public DependencyType DependencyType => DependencyType.GRADLE;

        /// <summary>
        /// Saves the build file, rewrites its deprecated task syntax, runs Gradle, and on
        /// FailedToResolve may retry against a fallback project. Every saved file is written back
        /// in finally, including when an exception escapes.
        /// </summary>
        public DependencyResolutionResult ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            using IScanMetadataCollectionScope childScope = scope.StartNewScope(nameof(GradleDependencyResolver));

            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            // The cast to GradleResolveOptions below relies on this check.
            Ensure.That($"Must be of type {typeof(GradleResolveOptions)}", resolveOptions is GradleResolveOptions);

            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            var gradleResolveOptions = (GradleResolveOptions)resolveOptions;
            var useGradleWrapper = gradleResolveOptions.UseGradleWrapper;
            var modules = gradleResolveOptions.Modules;
            var ignoreFailedPackages = gradleResolveOptions.IgnoreFailedPackages;

            // Maps full path to original text. KeepBuildFile and KeepModuleFiles use Add, so a
            // path saved twice throws ArgumentException.
            var originalContentOfFiles = new Dictionary<string, string>();

            // If the build file does not exist, nothing is saved and the rewrite step below is
            // skipped.
            KeepBuildFile(originalContentOfFiles, fullFilePath);

            if (originalContentOfFiles.TryGetValue(fullFilePath, out var fileContent))
            {
                // Overwrites the build file on disk before Gradle runs; the saved original is
                // written back in finally.
                ChangeTasksToUseDoLast(fullFilePath, fileContent);
            }

            try
            {
                // Gradle runs in the build file's folder, and module paths are resolved relative
                // to it.
                var workingDirectory = Path.GetDirectoryName(fullFilePath);
                var result = TryResolveDependencies(relativeFilePath, useGradleWrapper, workingDirectory, ignoreFailedPackages, modules);
                
                // Only FailedToResolve starts the fallback: a gradle run that exits with an error
                // (other than the missing gradle.properties) or any unexpected exception. Statuses
                // such as GradleNotAvailable, PrerequisiteFailed, GradlePropertiesFileMissing or
                // PrivateArtifactoryInaccessible are returned as they are.
                var partialResult = result.DependencyResolverStatus == DependencyResolverStatus.FailedToResolve;
                if (_scanArguments.ShouldResolvePartialResults && partialResult)
                {
                    // Module build files are saved before GenerateFallbackProject changes the
                    // project, so finally can restore them.
                    KeepModuleFiles(originalContentOfFiles, workingDirectory, modules);
                    _fallbackService.GenerateFallbackProject(workingDirectory, modules);
                    // The retry uses the same arguments, so CheckPreRequisites and every module
                    // run are repeated.
                    result = TryResolveDependencies(relativeFilePath, useGradleWrapper, workingDirectory, ignoreFailedPackages, modules);
                    // A fallback run that succeeds is still reported as PartialResults. Any other
                    // status from the retry is passed through unchanged.
                    result.DependencyResolverStatus = result.DependencyResolverStatus == DependencyResolverStatus.FullResults
                        ? DependencyResolverStatus.PartialResults
                        : result.DependencyResolverStatus;
                }

                return result;
            }
            finally
            {
                foreach (var (path, content) in originalContentOfFiles)
                {
                    File.WriteAllText(path, content);
                }
            }
        }

        /// <summary>
        /// Like ResolveDependencies, this method writes every saved file back in finally. TryToFallback
        /// also writes saved content back.
        /// </summary>
        public DependencyResolutionResult ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions,
            string baseDirectory, string relativeFilePath)
        {
            using IScanMetadataCollectionScope childScope = scope.StartNewScope(nameof(GradleDependencyResolver));

            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            Ensure.That($"Must be of type {typeof(GradleResolveOptions)}", resolveOptions is GradleResolveOptions);

            var gradleResolveOptions = (GradleResolveOptions)resolveOptions;
            var useGradleWrapper = gradleResolveOptions.UseGradleWrapper;
            var modules = gradleResolveOptions.Modules;
            var ignoreFailedPackages = gradleResolveOptions.IgnoreFailedPackages;

            var originalContentOfFiles = new Dictionary<string, string>();
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            KeepBuildFile(originalContentOfFiles, fullFilePath);

            if (originalContentOfFiles.TryGetValue(fullFilePath, out var fileContent))
            {
                ChangeTasksToUseDoLast(fullFilePath, fileContent);
            }

            var workingDirectory = Path.GetDirectoryName(fullFilePath);
            try
            {
                // Fallback for this path happens inside GenerateDependencyTree, driven by
                // exceptions rather than by the returned status.
                var result = TryResolveDependenciesNewTree(relativeFilePath, useGradleWrapper, workingDirectory, ignoreFailedPackages, modules, originalContentOfFiles);
                return result;
            }
            finally
            {
                foreach (var (path, content) in originalContentOfFiles)
                {
                    File.WriteAllText(path, content);
                }
            }
        }

        /// <summary>
        /// Combines the root run's rows with each module's rows into one list and parses them as a
        /// single tree. The partial flags are ORed: a full root run plus one partial module gives
        /// PartialResults.
        /// </summary>
        private DependencyResolutionResult TryResolveDependencies(string relativeFilePath, bool useGradleWrapper, string workingDirectory, bool ignoreFailedPackages, IEnumerable<string> modules)
        {
            // With v1 defaulting to true, CheckPreRequisites builds a
            // DependencyResolutionResultV1, so this cast yields that object.
            var result = CheckPreRequisites(workingDirectory, relativeFilePath, useGradleWrapper) as DependencyResolutionResultV1;
            if (result == null || result.DependencyResolverStatus == DependencyResolverStatus.GradleNotAvailable)
            {
                Logger.Error("Gradle package manager is not installed");
                // The result still has its GradleNotAvailable status from CheckPreRequisites.
                return result;
            }

            try
            {
                var (dependenciesRows, isPartialResult) = _gradleService.ResolveDependencies(workingDirectory, ignoreFailedPackages, useGradleWrapper);
                // Materialised as a list so each module's rows can be appended.
                var allDependencies = dependenciesRows.ToList();
                var allIsPartialResult = isPartialResult;

                foreach (var module in modules)
                {
                    (dependenciesRows, isPartialResult) = _gradleService.ResolveModuleDependencies(workingDirectory, module, ignoreFailedPackages, useGradleWrapper);

                    // An empty module only logs a warning; resolution continues with the other
                    // modules.
                    if (dependenciesRows.IsNullOrEmpty())
                    {
                        Logger.Warning($"The module {module} returned zero dependencies");
                    }

                    allDependencies.AddRange(dependenciesRows);
                    allIsPartialResult |= isPartialResult;
                }

                if (!allDependencies.IsNullOrEmpty())
                {
                    // Rows are parsed only when some exist; otherwise Dependencies keeps its
                    // initial contents.
                    result.Dependencies.AddRange(TextTreeDependencyResolver<GradleTextTreeRow>.ResolveTreeDependencies(allDependencies));
                }

                result.DependencyResolverStatus = allIsPartialResult
                    ? DependencyResolverStatus.PartialResults
                    : DependencyResolverStatus.FullResults;
            }
            catch (PackageManagerException ex)
            {
                // The exception's own status becomes the result status. FailedToResolve, which can
                // come from here or from the general catch below, is what starts the fallback in
                // ResolveDependencies.
                ex.Log(Logger);
                result.DependencyResolverStatus = ex.Status;
                result.Message = $"Gradle package manager failed - {ex.Message}";
            }
            catch (Exception ex)
            {
                // Any other exception maps to FailedToResolve, which makes it eligible for the
                // fallback retry.
                Logger.Error($"{nameof(GradleDependencyResolver)} failed.", ex);
                result.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                result.Message = $"GradleDependencyResolver failed - {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Reports through _dependencyResolutionService instead of filling a result object. The
        /// service is reset first, then fed the file, module type, rows, status and message, and
        /// EndDependencyResolution builds what is returned.
        /// </summary>
        private DependencyResolutionResult TryResolveDependenciesNewTree(string relativeFilePath, bool useGradleWrapper, string workingDirectory, bool ignoreFailedPackages, IEnumerable<string> modules, Dictionary<string, string> originalContentOfFiles)
        {
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Gradle);
            // The status is preset to GradleNotAvailable so that an early return still reports
            // that status through the service.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.GradleNotAvailable);

            // Passing false makes CheckPreRequisites build a DependencyResolutionResultV2.
            var result = CheckPreRequisites(workingDirectory, relativeFilePath, useGradleWrapper, false) as DependencyResolutionResultV2;
            if (result == null || result.DependencyResolverStatus == DependencyResolverStatus.GradleNotAvailable)
            {
                Logger.Error("Gradle package manager is not installed");
                // This early return hands back the V2 object directly, so EndDependencyResolution
                // is not called on this path.
                return result;
            }

            try
            {
                // Any fallback has already run inside this call, and its rows come back flagged as
                // partial.
                var (dependenciesRows, isPartialResult) = GenerateDependencyTree(workingDirectory, ignoreFailedPackages, useGradleWrapper, modules, originalContentOfFiles);
                // The parsed dependencies go into the service rather than into a local result.
                TextTreeDependencyResolverV2<GradleTextTreeRow>.ResolveTreeDependencies(dependenciesRows, _dependencyResolutionService);

                var dependencyResolverStatus = isPartialResult
                    ? DependencyResolverStatus.PartialResults
                    : DependencyResolverStatus.FullResults;

                _dependencyResolutionService.SetDependencyResolverStatus(dependencyResolverStatus);
            }
            catch (PackageManagerException ex)
            {
                // A PackageManagerException reaches here only if the filter in
                // GenerateDependencyTree did not catch it, for example because partial results are
                // off or a fallback was already running.
                ex.Log(Logger);
                _dependencyResolutionService.SetDependencyResolverStatus(ex.Status);
                _dependencyResolutionService.SetMessage($"Gradle package manager failed - {ex.Message}");
            }
            catch (Exception ex)
            {
                Logger.Error($"{nameof(GradleDependencyResolver)} failed.", ex);
                // Exceptions from the fallback itself, such as a missing module build file, also
                // end up here as FailedToResolve.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                _dependencyResolutionService.SetMessage($"GradleDependencyResolver failed - {ex.Message}");
            }

            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// Runs Gradle for the root and each module and merges the rows and partial flags. Only a
        /// PackageManagerException can start the fallback, and only when partial results are
        /// allowed and no fallback is running. Any other exception goes to the caller.
        /// </summary>
        private DependencyServiceResolutionResult<GradleTextTreeRow> GenerateDependencyTree(
            string workingDirectory,
            bool ignoreFailedPackages,
            bool useGradleWrapper,
            IEnumerable<string> modules,
            Dictionary<string, string> originalContentOfFiles)
        {
            try
            {
                var (dependenciesRows, isPartialResult) = _gradleService.ResolveDependencies(workingDirectory, ignoreFailedPackages, useGradleWrapper);
                var allDependencies = dependenciesRows.ToList();
                var allIsPartialResult = isPartialResult;

                foreach (var module in modules)
                {
                    (dependenciesRows, isPartialResult) = _gradleService.ResolveModuleDependencies(workingDirectory, module, ignoreFailedPackages, useGradleWrapper);

                    if (dependenciesRows.IsNullOrEmpty())
                    {
                        Logger.Warning($"The module {module} returned zero dependencies");
                    }

                    allDependencies.AddRange(dependenciesRows);
                    allIsPartialResult |= isPartialResult;
                }

                return new DependencyServiceResolutionResult<GradleTextTreeRow>
                {
                    Dependencies = allDependencies,
                    IsPartialResult = allIsPartialResult
                };
            }
            catch (PackageManagerException ex) when (_scanArguments.ShouldResolvePartialResults && !_isFallingBack)
            {
                // If TryToFallback's own run throws, the filter is false because _isFallingBack is
                // set, so that exception leaves both calls.
                Logger.Info($"{nameof(GradleDependencyResolver)} failed while trying to resolve dependencies.", ex);

                // The fallback calls GenerateDependencyTree again. If that call fails with the
                // same exception, it does not fall back a second time and the exception escapes.
                var partialResult = TryToFallback(workingDirectory, ignoreFailedPackages, useGradleWrapper, modules, originalContentOfFiles);
                // A fallback run is reported as partial even when Gradle reported full results.
                partialResult.IsPartialResult = true;
                return partialResult;
            }
        }

        /// <summary>
        /// Sets the flag, saves the module build files, generates the fallback project and reruns
        /// GenerateDependencyTree. Its finally clears the flag and writes every saved file back, so
        /// the outer finally later writes the same contents again.
        /// </summary>
        private DependencyServiceResolutionResult<GradleTextTreeRow> TryToFallback(string workingDirectory, bool ignoreFailedPackages, bool useGradleWrapper, IEnumerable<string> modules,
            Dictionary<string, string> originalContentOfFiles)
        {
            try
            {
                // Set first so the recursive GenerateDependencyTree call cannot fall back again.
                _isFallingBack = true;
                KeepModuleFiles(originalContentOfFiles, workingDirectory, modules);
                _fallbackService.GenerateFallbackProject(workingDirectory, modules);
                return GenerateDependencyTree(workingDirectory, ignoreFailedPackages, useGradleWrapper, modules, originalContentOfFiles);
            }
            finally
            {
                // Cleared even on failure, so later calls on this instance can fall back again.
                _isFallingBack = false;
                foreach (var (path, content) in originalContentOfFiles)
                {
                    File.WriteAllText(path, content);
                }
            }
        }

        private void ChangeTasksToUseDoLast(string path, string fileContent)
        {
            // Converts deprecated task syntax in the build file text, as the method name says,
            // before it is written over the file on disk.
            fileContent = _deprecatedMethodsPreProcessor.PreProcess(fileContent);

            // If the preprocessor returns null or empty text, the file on disk keeps its current
            // content.
            if (!fileContent.IsNullOrEmpty())
            {
                File.WriteAllText(path, fileContent);
            }
        }

        private void KeepBuildFile(IDictionary<string, string> originalFiles, string fullFilePath)
        {
            // A null, empty or missing path saves nothing.
            if (!string.IsNullOrEmpty(fullFilePath) && File.Exists(fullFilePath))
            {
                originalFiles.Add(fullFilePath, File.ReadAllText(fullFilePath));
            }
        }

        private void KeepModuleFiles(IDictionary<string, string> originalFiles, string workingDirectory, IEnumerable<string> modules)
        {
            foreach (var module in modules)
            {
                var paths = new List<string>() { workingDirectory };
                // Module names are split on colons into folders: module "lib:core" maps to
                // Path.Combine(workingDirectory, "lib", "core", Gradle.ManifestFileName).
                paths.AddRange(module.Split(':'));
                paths.Add(Gradle.ManifestFileName);

                var fullFilePath = Path.Combine(paths.ToArray());
                // A missing module build file makes ReadAllText throw, and a module listed twice
                // makes Add throw.
                originalFiles.Add(fullFilePath, File.ReadAllText(fullFilePath));
            }
        }

        /// <summary>
        /// The v1 flag picks the result type. Both start with GradleNotAvailable, which is returned
        /// unchanged when Gradle is not installed.
        /// </summary>
        private DependencyResolutionResult CheckPreRequisites(string workingDirectory, string relativeFilePath,
            bool useGradleWrapper, bool v1 = true)
        {
            DependencyResolutionResult result;

            if (v1)
            {
                result = new DependencyResolutionResultV1()
                {
                    PackageManagerFile = relativeFilePath,
                    ResolvingModuleType = ResolvingModuleType.Gradle,
                    DependencyResolverStatus = DependencyResolverStatus.GradleNotAvailable
                };
            }
            else
            {
                result = new DependencyResolutionResultV2()
                {
                    PackageManagerFile = relativeFilePath,
                    ResolvingModuleType = ResolvingModuleType.Gradle,
                    DependencyResolverStatus = DependencyResolverStatus.GradleNotAvailable
                };
            }

            // useGradleWrapper is passed through, so whether the wrapper or an installed Gradle
            // counts is decided by the service.
            if (!_gradleService.IsInstalled(workingDirectory, useGradleWrapper))
            {
                Logger.Error("Gradle package manager is not installed");
                return result;
            }

            // FullResults here only means Gradle is installed; callers replace it once resolution
            // runs.
            result.DependencyResolverStatus = DependencyResolverStatus.FullResults;

            return result;
        }
    }
}
