/*
 * A pipeline step that turns the output of the Go graph command into ResolutionResults. Each
 * payload is processed in a logging span and sent on. The scan arguments choose the old or the new
 * tree. Both paths fill the one injected dependency resolution service and then end it, so its
 * state is reset at the start of every payload. A nonzero exit code throws. A lock-file manifest
 * is marked ShouldNotBeResolved without parsing. A parse failure is recorded as FailedToResolve
 * instead of being thrown, so a result is still sent.
 */
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Services;
using Peldera.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver.DependencyManagerServices.GoModules
{
    public sealed class GoModulesAnalyzer<TContext> : IPipelineStep<DependencyCommandOutput<GoModulesResolution.GoModulesCli>, TContext>
        where TContext : IScanContext
    {
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;
        private readonly IGoModulesParserService _parserService;
        private readonly IGoModulesCommandExecutor _goModulesCommandExecutor;
        private readonly IOutputPort<ResolutionResults, TContext> _outputPort;
        private readonly IDependencyResolutionService _dependencyResolutionService;

        public GoModulesAnalyzer(IExtendedLogger logger, IScanArguments scanArguments,
            IGoModulesParserService parserService, IGoModulesCommandExecutor goModulesCommandExecutor,
            IOutputPort<ResolutionResults, TContext> outputPort, 
            IDependencyResolutionService dependencyResolutionService)
        {
            _logger = logger;
            _outputPort = outputPort;
            _parserService = parserService;
            _scanArguments = scanArguments;
            _goModulesCommandExecutor = goModulesCommandExecutor;
            _dependencyResolutionService = dependencyResolutionService;
        }

        public Task Init(IInputPort<DependencyCommandOutput<GoModulesResolution.GoModulesCli>, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(
            IContextualPayload<DependencyCommandOutput<GoModulesResolution.GoModulesCli>, TContext> payload)
        {
            return _logger.CaptureSpan("GoModulesAnalyzer",
                () => _outputPort.SendAsync(payload.Process(GetResolutionResults)));
        }

        private OptionalValue<ResolutionResults> GetResolutionResults(
            DependencyCommandOutput<GoModulesResolution.GoModulesCli> value,
            TContext context)
        {
            // The two branches fill the service in the same way and differ only in which End call
            // builds the result.
            if (!_scanArguments.ShouldUseNewTreeStructure)
            {
                return GetResolutionsResultsOldTree(value, context);
            }

            return GetResolutionResultsNewTree(value, context);
        }

        private OptionalValue<ResolutionResults> GetResolutionsResultsOldTree(
            DependencyCommandOutput<GoModulesResolution.GoModulesCli> value, TContext context)
        {
            PopulateDependencyResolutionService(value, context);
            return new ResolutionResults(_dependencyResolutionService.EndDependencyResolutionOldTree()).AsOptional();
        }

        private OptionalValue<ResolutionResults> GetResolutionResultsNewTree(
            DependencyCommandOutput<GoModulesResolution.GoModulesCli> value, TContext context)
        {
            PopulateDependencyResolutionService(value, context);
            return new ResolutionResults(_dependencyResolutionService.EndDependencyResolution()).AsOptional();
        }

        private void PopulateDependencyResolutionService(DependencyCommandOutput<GoModulesResolution.GoModulesCli> value, TContext context)
        {
            // The scope is fetched before the exit-code check because GenerateGraphError writes a
            // diagnostic into it.
            var diagnosticsScope = context.GetCurrentDiagnosticsScope();

            if (value.ExitCode != 0)
            {
                // GenerateGraphError only builds the exception, and it is thrown here. A failed
                // command therefore sends no results for this payload.
                throw _goModulesCommandExecutor.GenerateGraphError(value.Output, value.Error, diagnosticsScope);
            }

            // The service is one injected instance used by every payload, so the reset comes
            // before the file, module type and status are set for the current manifest.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(value.ManifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.GoModules);

            // A path ending in the lock file name is not parsed. Only this status is set, and the
            // empty result is still ended and sent.
            if (value.ManifestFileRelativePath.EndsWith(Common.GoModules.LockFileName))
            {
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ShouldNotBeResolved);
                return;
            }

            // FullResults is set only after ParseGraph returns. If it throws, any dependencies
            // added before the failure stay in the service, the message is stored and the status
            // becomes FailedToResolve.
            try
            {
                _parserService.ParseGraph(_dependencyResolutionService, value.Output);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
            }
            catch (System.Exception e)
            {
                _logger.Error(e.Message, e);
                _dependencyResolutionService.SetMessage(e.Message);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
            }
        }
    }
}
