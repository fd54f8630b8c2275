/*
 * Resolves the dependencies of an sbt manifest by running sbt on it and converting its text
 * dependency tree. There are two entry points. The old-tree path fills a new
 * DependencyResolutionResultV1. The new-tree path records into the shared dependency resolution
 * service, which it resets first and ends last. Both paths skip resolution when sbt is not
 * installed for the manifest's directory. Both turn sbt failures into a status and message instead
 * of throwing. GenerateDependencyTree decides whether a failed sbt run may be retried with
 * fallback files and marks such results as partial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.DependencyManagerServices.Sbt;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Resolves an sbt build by running sbt to get its dependency tree. When partial results are
    /// allowed, it retries once with fallback files.
    /// </summary>
    public sealed class SbtDependencyResolver : IDependencyResolver, IDependencyResolutionConfiguration
    {
        /// <summary>
        /// One static logger is shared by all instances of this resolver.
        /// </summary>
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();
        private readonly ISbtFallbackService _sbtFallbackService;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IScanArguments _scanArguments;
        private readonly ISbtService _sbtService;

        public SbtDependencyResolver(
            ISbtService sbtService,
            ISbtFallbackService sbtFallbackService,
            IScanArguments scanArguments,
            IDependencyResolutionService dependencyResolutionService)
        {
            _sbtService = sbtService;
            _scanArguments = scanArguments;
            _sbtFallbackService = sbtFallbackService;
            _dependencyResolutionService = dependencyResolutionService;
        }

        /// <summary>
        /// The resolver is matched to files by the sbt manifest file name alone.
        /// </summary>
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Peldera.Common.Sbt.ManifestFileName);

        public DependencyType DependencyType => DependencyType.SBT;

        public DependencyResolutionResult ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            // Both paths must be non-blank; they are joined into the absolute manifest path that
            // sbt runs against.
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            using IScanMetadataCollectionScope internalScope = scope.StartNewScope(nameof(SbtDependencyResolver));
            string fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            // The internal scope is opened and disposed here but not passed on, so nothing
            // downstream records into it.
            return TryResolveDependenciesOldTree(relativeFilePath, fullFilePath);
        }

        public DependencyResolutionResult ResolveDependenciesNewTree(
            IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions,
            string baseDirectory,
            string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            using IScanMetadataCollectionScope internalScope = scope.StartNewScope(nameof(SbtDependencyResolver));
            string fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            return TryResolveDependenciesNewTree(relativeFilePath, fullFilePath);
        }

        private DependencyServiceResolutionResult<SbtTextTreeRow> GenerateDependencyTree(string fullFilePath)
        {
            try
            {
                // A PackageManagerException is caught only when partial results are allowed;
                // otherwise it goes straight to the caller, which records its status. Other
                // exception types are never caught here.
                return _sbtService.ResolveDependencies(fullFilePath);
            }
            catch (PackageManagerException e) when (_scanArguments.ShouldResolvePartialResults)
            {
                Logger.Info($"{nameof(SbtDependencyResolver)} failed while trying to resolve dependencies.", e);

                // An exception thrown by the retry is not caught here and reaches the caller's
                // catch blocks.
                DependencyServiceResolutionResult<SbtTextTreeRow> results = TryToFallback(fullFilePath, e.Output);
                // Any result from the retry is marked partial, even if the retry itself succeeded.
                results.IsPartialResult = true;

                return results;
            }
        }

        private DependencyServiceResolutionResult<SbtTextTreeRow> TryToFallback(string fullFilePath, string output)
        {
            // The fallback files are built from the output of the failed run.
            IEnumerable<string> files = _sbtFallbackService.GenerateFallbackFiles(output);

            try
            {
                // The retry runs sbt on the same manifest as the failed run; only the fallback
                // files created just before differ.
                return _sbtService.ResolveDependencies(fullFilePath);
            }
            finally
            {
                // The fallback files are removed whether the retry succeeds or throws, so none are
                // left behind.
                _sbtFallbackService.RemoveFallbackFiles(files);
            }
        }

        private DependencyResolutionResult TryResolveDependenciesOldTree(string relativeFilePath, string fullFilePath)
        {
            // The result starts as FailedToResolve so every early return or failure path already
            // carries a failure status.
            var dependencyResolutionResult = new DependencyResolutionResultV1()
            {
                PackageManagerFile = relativeFilePath,
                ResolvingModuleType = ResolvingModuleType.Sbt,
                DependencyResolverStatus = DependencyResolverStatus.FailedToResolve
            };

            // If sbt is not available for the file's directory, the result keeps the
            // FailedToResolve status and no error is reported.
            if (!_sbtService.IsInstalled(new FileInfo(fullFilePath).DirectoryName))
            {
                return dependencyResolutionResult;
            }

            try
            {
                (IReadOnlyCollection<SbtTextTreeRow> rows, bool isPartialResult) = GenerateDependencyTree(fullFilePath);

                // Dependencies are added before the status is set, so a conversion failure falls
                // to the catch blocks and is reported as FailedToResolve.
                dependencyResolutionResult.Dependencies.AddRange(TextTreeDependencyResolver<SbtTextTreeRow>.ResolveTreeDependencies(rows));
                // The partial flag from the tree result decides between a full tree and a partial
                // tree.
                dependencyResolutionResult.DependencyResolverStatus = isPartialResult ? DependencyResolverStatus.PartialResults : DependencyResolverStatus.FullResults;
                return dependencyResolutionResult;
            }
            catch (PackageManagerException e)
            {
                e.Log(Logger);
                // The status comes from the exception, so different package manager failures can
                // report different statuses.
                dependencyResolutionResult.DependencyResolverStatus = e.Status;
                dependencyResolutionResult.Message = $"Sbt package manager failed - {e.Message}";
            }
            catch (Exception e)
            {
                Logger.Error($"{nameof(SbtDependencyResolver)} failed.", e);
                // Any other failure, including one thrown by the fallback retry, ends as
                // FailedToResolve with the exception's message.
                dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                dependencyResolutionResult.Message = $"{nameof(SbtDependencyResolver)} failed - {e.Message}";
            }

            return dependencyResolutionResult;
        }

        private DependencyResolutionResult TryResolveDependenciesNewTree(string relativeFilePath, string fullFilePath)
        {
            // The service holds state between calls, so it must be reset before recording for this
            // file, and each call ends with EndDependencyResolution.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Sbt);
            // FailedToResolve is the status returned when sbt is not installed; a
            // resolution that runs replaces it.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);

            // The installation check uses the manifest's directory, so the answer can differ per
            // project folder.
            if (!_sbtService.IsInstalled(new FileInfo(fullFilePath).DirectoryName))
            {
                return _dependencyResolutionService.EndDependencyResolution();
            }

            try
            {
                (IReadOnlyCollection<SbtTextTreeRow> rows, bool isPartialResult) = GenerateDependencyTree(fullFilePath);

                // Dependencies are recorded into the service as the tree is walked, rather than
                // collected into a list first.
                TextTreeDependencyResolverV2<SbtTextTreeRow>.ResolveTreeDependencies(rows, _dependencyResolutionService);

                DependencyResolverStatus status = isPartialResult
                    ? DependencyResolverStatus.PartialResults
                    : DependencyResolverStatus.FullResults;

                _dependencyResolutionService.SetDependencyResolverStatus(status);
            }
            catch (PackageManagerException e)
            {
                e.Log(Logger);
                // Package manager failures keep their own status; all other failures are set to
                // FailedToResolve below.
                _dependencyResolutionService.SetDependencyResolverStatus(e.Status);
                _dependencyResolutionService.SetMessage($"Sbt package manager failed - {e.Message}");
            }
            catch (Exception e)
            {
                Logger.Error($"{nameof(SbtDependencyResolver)} failed.", e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                _dependencyResolutionService.SetMessage($"{nameof(SbtDependencyResolver)} failed - {e.Message}");
            }

            // Every path that passes the installation check ends here, so the service's recording
            // is closed whether resolution succeeded or failed.
            return _dependencyResolutionService.EndDependencyResolution();
        }
    }
}
