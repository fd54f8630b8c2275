/*
 * Turns the result of an Ant/Ivy build command into dependency resolution results for a scan
 * pipeline. Init subscribes HandleInputPayload to the input port, and each payload is processed
 * inside a logging span. GetResolutionResults then picks the flat (V1) or tree (V2) builder from
 * the scan arguments. Both builders first write the build file back to its stored original
 * content. After that they either parse the Ivy XML reports from the directory named in the
 * context or, on a nonzero exit code, throw the build-command error. The V2 builder works through
 * the injected resolution service, whose state is reset at the start of every call and ended at
 * the finish.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Services;

namespace Peldera.SourceResolver
{
    public sealed class IvyAnalyzer<TContext> : IPipelineStep<DependencyCommandOutput<IvyResolution.IvyCli>, TContext> where TContext : IScanContext
    {
        /// <summary>
        /// Collects the tree-structured result in the V2 path. Its state outlives a single call, so
        /// each V2 run must begin with ResetDependencyResolution and finish with
        /// EndDependencyResolution.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IOutputPort<ResolutionResults, TContext> _outputPort;
        private readonly IIvyReportFileParser _ivyReportFileParser;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        public IvyAnalyzer(IOutputPort<ResolutionResults, TContext> outputPort,
            IDependencyResolutionService dependencyResolutionService,
            IIvyReportFileParser ivyReportFileParser,
            IScanArguments scanArguments,
            IExtendedLogger logger,
            IFileSystem fileSystem)
        {
            _dependencyResolutionService = dependencyResolutionService;
            _ivyReportFileParser = ivyReportFileParser;
            _scanArguments = scanArguments;
            _outputPort = outputPort;
            _logger = logger;
            _fileSystem = fileSystem;
        }

        public Task Init(IInputPort<DependencyCommandOutput<IvyResolution.IvyCli>, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<DependencyCommandOutput<IvyResolution.IvyCli>, TContext> payload)
        {
            // nameof drops the type argument, so the span is named "IvyAnalyzer". The output port
            // receives whatever optional value Process builds by calling GetResolutionResults with
            // the payload's value and context.
            return _logger.CaptureSpan(nameof(IvyAnalyzer<TContext>), () =>
                    _outputPort.SendAsync(payload.Process(GetResolutionResults))
                , "CustomSpan");
        }

        private OptionalValue<ResolutionResults> GetResolutionResults(
            DependencyCommandOutput<IvyResolution.IvyCli> value, TContext context)
        {
            // The flag is read on every payload, so it alone decides whether a V1 result or a
            // service-built V2 tree is sent.
            return _scanArguments.ShouldUseNewTreeStructure
                ? GetResolutionResultsNewTree(value, context)
                : GetResolutionResultsOldTree(value, context);
        }

        private OptionalValue<ResolutionResults> GetResolutionResultsOldTree(
            DependencyCommandOutput<IvyResolution.IvyCli> value, TContext context)
        {
            // Status starts as FailedToResolve and is raised to FullResults only after the report
            // parse succeeds, so a parse failure only needs to add a message.
            var dependencyResolverTreeInfo = new DependencyResolutionResultV1
            {
                DependencyResolverStatus = DependencyResolverStatus.FailedToResolve,
                PackageManagerFile = value.ManifestFileRelativePath,
                ResolvingModuleType = ResolvingModuleType.Ivy
            };
            var diagnosticsScope = context.GetCurrentDiagnosticsScope();
            // Restoring here, before the exit code is checked, writes the stored original build
            // file content back whether the command succeeded or failed.
            RestoreBuildFile(context);
            if (value.ExitCode == 0)
            {
                // The reports directory path was placed in the context under IvyReportFilesDirKey,
                // and the parser reads every file in that directory.
                var ivyReportsPath = context.GetContextValue<string>(IvyResolution.IvyReportFilesDirKey);
                try
                {
                    var ivyReportedDependencies = _ivyReportFileParser.ResolveReportFile(ivyReportsPath);
                    // Only the values of the parser's dictionary are kept; its
                    // ResolvedDependencyId keys are dropped.
                    dependencyResolverTreeInfo.Dependencies.AddRange(ivyReportedDependencies.Values.ToImmutableList());
                    dependencyResolverTreeInfo.DependencyResolverStatus = DependencyResolverStatus.FullResults;
                }
                catch (Exception exception)
                {
                    // Parse errors do not escape this method: they are logged and turned into a
                    // failed result whose message carries the exception text.
                    _logger.Error(exception.Message, exception);
                    dependencyResolverTreeInfo.DependencyResolverStatus = DependencyResolverStatus.FailedToResolve;
                    dependencyResolverTreeInfo.Message = "IvyAnalyzer failed - " + exception.Message;
                }
            }
            else
            {
                // A missing IVY entry leaves additionalArguments null. It is only used to rebuild
                // the command line shown in the error.
                _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.IVY, out var additionalArguments);
                // ParseBuildCommandError returns the exception rather than throwing it, so this
                // throw is what ends the step for a failed build.
                throw IvyResolution.ParseBuildCommandError(
                    value.Output,
                    value.Error,
                    diagnosticsScope,
                    context.GetContextValue<string>(IvyResolution.BuildFileRelativePathKey),
                    additionalArguments);
            }

            return new ResolutionResults(dependencyResolverTreeInfo).AsOptional();
        }

        private OptionalValue<ResolutionResults> GetResolutionResultsNewTree(
            DependencyCommandOutput<IvyResolution.IvyCli> value, TContext context)
        {
            // Clears whatever an earlier payload left in the shared service before the header
            // values for this manifest are set.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
            _dependencyResolutionService.SetPackageManagerFile(value.ManifestFileRelativePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Ivy);

            var diagnosticsScope = context.GetCurrentDiagnosticsScope();
            RestoreBuildFile(context);
            if (value.ExitCode == 0)
            {
                var ivyReportsPath = context.GetContextValue<string>(IvyResolution.IvyReportFilesDirKey);
                try
                {
                    // The parser writes nodes and child links straight into the service instead of
                    // returning them.
                    _ivyReportFileParser.ResolveReportFileNewTree(_dependencyResolutionService, ivyReportsPath);
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
                }
                catch (Exception exception)
                {
                    _logger.Error(exception.Message, exception);
                    // Unlike the V1 path, no message is attached here; only the status records the
                    // failure.
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                }
            }
            else
            {
                _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.IVY, out var additionalArguments);
                throw IvyResolution.ParseBuildCommandError(
                    value.Output,
                    value.Error,
                    diagnosticsScope,
                    context.GetContextValue<string>(IvyResolution.BuildFileRelativePathKey),
                    additionalArguments);
            }

            // The result is whatever EndDependencyResolution returns once all nodes, links and the
            // final status are in the service.
            return new ResolutionResults(_dependencyResolutionService.EndDependencyResolution()).AsOptional();
        }

        private void RestoreBuildFile(TContext context)
        {
            // Joins the project path with the relative build file path stored in the context. The
            // original content stored under BuildFileOriginalContentKey is then written back
            // through the file system abstraction.
            var buildFileFullName = Path.Combine(context.ProjectPath,
                context.GetContextValue<string>(IvyResolution.BuildFileRelativePathKey));
            _fileSystem.RestoreContent(buildFileFullName, context.GetContextValue<string>(IvyResolution.BuildFileOriginalContentKey));
        }
    }
}
