/*
 * Reads the CocoaPods lock file after the command step, feeds its pods into the dependency
 * resolution service, and sends the finished results on. Init subscribes the handler, which runs
 * inside a logging span. For each payload the service held in the field is reset and given the
 * manifest and module type. It is then filled from the parsed lock file and ended with either the
 * old or the new tree builder, depending on ShouldUseNewTreeStructure. A nonzero command exit code
 * raises an install failure. An unreadable or unparsable lock file only marks the results
 * FailedToResolve with a message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Model;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Preprocessing.Manifests.CocoaPods;
using Peldera.SourceResolver.Services;
using static Peldera.SourceResolver.CocoaPodsResolution;

namespace Peldera.SourceResolver
{
    public sealed class CocoaPodsAnalyzer<TContext> : IPipelineStep<DependencyCommandOutput<CocoaPodsCli>, TContext>
        where TContext : IScanContext
    {
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IOutputPort<ResolutionResults, TContext> _outputPort;
        private readonly IPodfileLockParser _podfileLockParser;
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;

        public CocoaPodsAnalyzer(
            IOutputPort<ResolutionResults, TContext> outputPort,
            IDependencyResolutionService dependencyResolutionService,
            IPodfileLockParser podfileLockParser,
            IExtendedLogger logger,
            IScanArguments scanArguments)
        {
            _outputPort = outputPort;
            _dependencyResolutionService = dependencyResolutionService;
            _podfileLockParser = podfileLockParser;
            _logger = logger;
            _scanArguments = scanArguments;
        }

        public Task Init(IInputPort<DependencyCommandOutput<CocoaPodsCli>, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<DependencyCommandOutput<CocoaPodsCli>, TContext> payload)
        {
            return _logger.CaptureSpan("CocoaPodsAnalyzer", () =>
                _outputPort.SendAsync(payload.Process(GetResolutionResults)));
        }

        /// <summary>
        /// Both branches fill the service the same way; the flag only selects which end call builds
        /// the result tree.
        /// </summary>
        private OptionalValue<ResolutionResults> GetResolutionResults(
            DependencyCommandOutput<CocoaPodsCli> value, TContext context)
        {
            if (!_scanArguments.ShouldUseNewTreeStructure)
            {
                return GetResolutionsResultsOldTree(value, context);
            }

            return GetResolutionResultsNewTree(value, context);
        }

        private OptionalValue<ResolutionResults> GetResolutionsResultsOldTree(
            DependencyCommandOutput<CocoaPodsCli> value, TContext context)
        {
            PopulateDependencyResolutionService(value, context);

            return OptionalValue.AsOptional(new ResolutionResults(
                _dependencyResolutionService.EndDependencyResolutionOldTree()));
        }

        private OptionalValue<ResolutionResults> GetResolutionResultsNewTree(
            DependencyCommandOutput<CocoaPodsCli> value, TContext context)
        {
            PopulateDependencyResolutionService(value, context);

            return OptionalValue.AsOptional(new ResolutionResults(
                _dependencyResolutionService.EndDependencyResolution()));
        }

        private void PopulateDependencyResolutionService(DependencyCommandOutput<CocoaPodsCli> value,
            TContext context)
        {
            // The diagnostics scope is taken up front so that the failure path can record its
            // diagnostic value in it.
            var diagnosticsScope = context.GetCurrentDiagnosticsScope();

            // Reset comes first because the same service instance in the field is reused for every
            // payload this step handles.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(value.ManifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.CocoaPods);

            // This check sits outside the try. A failed command therefore propagates as the
            // InstallDependenciesFailureException built by InstallPodsCommandError, instead of
            // becoming a FailedToResolve result.
            if (value.ExitCode != 0)
            {
                _logger.Debug($"CocoaPods dependency resolution step has failed with exit code {value.ExitCode}");
                _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.COCOAPODS,
                    out var cocoaPodsAdditionalArguments);
                throw InstallPodsCommandError(value.Output, value.Error, diagnosticsScope,
                    cocoaPodsAdditionalArguments);
            }

            // For manifest ios/Podfile this gives ProjectPath/ios/Podfile.lock, the file pod
            // install writes next to the Podfile.
            var lockFilePath = Path.Combine(
                context.ProjectPath,
                Path.GetDirectoryName(value.ManifestFileRelativePath) ?? "",
                "Podfile.lock");
            // GetOrAdd returns a lock file path stored earlier by the activator when one was
            // supplied for this manifest; the computed path is only used when none exists.
            var resultFile = context.GetOrAddContextValue(CocoaPodsLockfile + value.ManifestFileRelativePath, () => lockFilePath);

            // Any exception here is caught and recorded on the service rather than rethrown, so
            // the step still sends results. This covers a missing file, a read error, or a parser
            // failure.
            try
            {
                var contents = File.ReadAllText(resultFile);
                var resolvedNodes = _podfileLockParser.ParsePodfileLock(contents);
                AddDependenciesToResolutionService(resolvedNodes);

                // FullResults is set only after every pod has been added. A failure partway leaves
                // the pods already added in the service, with status FailedToResolve.
                _dependencyResolutionService.SetDependencyResolverStatus(
                    DependencyResolverStatus.FullResults);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);

                _dependencyResolutionService.SetDependencyResolverStatus(
                    DependencyResolverStatus.FailedToResolve);

                _dependencyResolutionService.SetMessage("CocoaPodsAnalyzer failed - " + e.Message);
            }
        }

        /// <summary>
        /// Each parsed pod is added, then linked to each child that also appears in the parsed map.
        /// Children are looked up in the map, not in the service, so a link can be made before the
        /// child's own AddDependency call. Child names with no matching entry are skipped.
        /// </summary>
        private void AddDependenciesToResolutionService(
            System.Collections.Generic.IDictionary<string, ResolvedDependencyV2> resolvedDependencies)
        {
            foreach (var (key, resolvedDependency) in resolvedDependencies)
            {
                var children = resolvedDependency.Children;
                _dependencyResolutionService.AddDependency(resolvedDependency);

                children.ForEach(c =>
                {
                    resolvedDependencies.TryGetValue(c.Name, out var fullChildDependency);
                    if (fullChildDependency != null)
                    {
                        _dependencyResolutionService.AddChildDependency(resolvedDependency, fullChildDependency);
                    }
                });
            }
        }
    }
}
