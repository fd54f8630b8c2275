/*
 * Pipeline step that turns the captured output of the Swift package dependency command into
 * resolution results. Init subscribes HandleInputPayload to the input port, and each payload is
 * then parsed into the single injected dependency resolution service inside a logging span, with
 * the finished tree sent on to the output port. The service holds state across calls: each payload
 * resets it, fills it, then ends it. The scan arguments decide whether the old or the new tree
 * shape is produced.
 */
using System;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Services;

namespace Peldera.SourceResolver
{
    public sealed class SwiftPmAnalyzer<TContext> :
        IPipelineStep<DependencyCommandOutput<SwiftPmResolution.SwiftPmCli>, TContext>
        where TContext : IScanContext
    {
        private readonly IOutputPort<ResolutionResults, TContext> _outputPort;
        private readonly IExtendedLogger _logger;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IScanArguments _scanArguments;

        public SwiftPmAnalyzer(IOutputPort<ResolutionResults, TContext> outputPort,
            IExtendedLogger logger,
            IDependencyResolutionService dependencyResolutionService,
            IScanArguments scanArguments)
        {
            _outputPort = outputPort;
            _logger = logger;
            _dependencyResolutionService = dependencyResolutionService;
            _scanArguments = scanArguments;
        }

        public Task Init(IInputPort<DependencyCommandOutput<SwiftPmResolution.SwiftPmCli>, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<DependencyCommandOutput<SwiftPmResolution.SwiftPmCli>, TContext> payload)
        {
            // Process hands the payload's value and context to GetResolutionResults, and the
            // wrapped result goes to the output port, all timed under a span named after this
            // class.
            return _logger.CaptureSpan(nameof(SwiftPmAnalyzer<TContext>), () => _outputPort.SendAsync(payload.Process((value, context) => GetResolutionResults(value, context))));
        }

        private OptionalValue<ResolutionResults> GetResolutionResults(DependencyCommandOutput<SwiftPmResolution.SwiftPmCli> value, TContext context)
        {
            // Both branches fill the service the same way and differ only in which End call builds
            // the final tree.
            if (!_scanArguments.ShouldUseNewTreeStructure)
            {
                return ConvertSwiftPmCliOutputToResolutionResultsOldTree(value, context);
            }

            return ConvertSwiftPmCliOutputToResolutionResultsNewTree(value, context);
        }

        private OptionalValue<ResolutionResults> ConvertSwiftPmCliOutputToResolutionResultsOldTree(DependencyCommandOutput<SwiftPmResolution.SwiftPmCli> value, TContext context)
        {
            PopulateDependencyResolutionService(value, context);

            return OptionalValue.AsOptional(new ResolutionResults(_dependencyResolutionService.EndDependencyResolutionOldTree()));
        }

        private OptionalValue<ResolutionResults> ConvertSwiftPmCliOutputToResolutionResultsNewTree(DependencyCommandOutput<SwiftPmResolution.SwiftPmCli> value, TContext context)
        {
            PopulateDependencyResolutionService(value, context);

            return OptionalValue.AsOptional(new ResolutionResults(_dependencyResolutionService.EndDependencyResolution()));
        }

        private void PopulateDependencyResolutionService(DependencyCommandOutput<SwiftPmResolution.SwiftPmCli> value, TContext context)
        {
            var diagnosticsScope = context.GetCurrentDiagnosticsScope();
            // A nonzero exit code stops here with an install-failure exception, before the service
            // is reset or any parsing starts.
            if (value.ExitCode != 0)
            {
                throw SwiftPmResolution.ParseBuildCommandError(value.Output, value.Error, diagnosticsScope);
            }

            // Reset comes first because the service keeps what earlier calls added; the status is
            // set to failed before parsing, so it stays failed unless ResolveReport returns
            // normally.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(value.ManifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.SwiftPm);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
            try
            {
                SwiftPmReportParser.ResolveReport(value.Output, _dependencyResolutionService);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
            }
        }
    }
}
