/*
 * A pipeline step that turns each manifest configuration into Swift Package Manager command
 * arguments. Init subscribes the handler to the input port. Each payload is processed inside a
 * logging span, and the result, either the arguments or Ignored, is sent to the output port. Along
 * the way the step records the manifest in the scan context and registers a cleanup that deletes
 * the command's output file.
 */
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Services;

namespace Peldera.SourceResolver
{
    public sealed class SwiftPmActivator<TContext> : IPipelineStep<ManifestResolvingConfiguration, TContext> where TContext : IScanContext
    {
        private readonly IOutputPort<DependencyCommandArguments<SwiftPmResolution.SwiftPmCli>, TContext> _outputPort;
        private readonly IInstalledToolsValidator _installedToolsValidator;
        private readonly IExtendedLogger _logger;

        public SwiftPmActivator(
            IOutputPort<DependencyCommandArguments<SwiftPmResolution.SwiftPmCli>, TContext> outputPort,
            IInstalledToolsValidator installedToolsValidator,
            IExtendedLogger logger)
        {
            _outputPort = outputPort;
            _installedToolsValidator = installedToolsValidator;
            _logger = logger;
        }

        public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort) =>
            inputPort.SubscribeAsync(HandleInputPayload);

        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload) =>
            _logger.CaptureSpan("SwiftPmActivator", () =>
            _outputPort.SendAsync(payload.Process(PrepareSwiftPmCliExecution)));

        private OptionalValue<DependencyCommandArguments<SwiftPmResolution.SwiftPmCli>> PrepareSwiftPmCliExecution(ManifestResolvingConfiguration value, TContext context)
        {
            // The manifest is recorded and a nested scope opened before the filter below, so
            // ignored manifests are recorded too.
            context.AddManifestFile(value.ManifestFileRelativePath, SwiftPmResolution.ManifestFileContextKey);
            context.CreateNewNestedScope(nameof(SwiftPmResolution.SwiftPmCli));

            // Ignored unless the options are the Swift kind, the manifest is not ignored, and the
            // dependency type is SWIFTPM.
            if (value.ResolveOptions is not ISwiftPmResolveOptions || value.IsIgnored || value.ResolveOptions.DependencyType != DependencyType.SWIFTPM)
            {
                return OptionalValue<DependencyCommandArguments<SwiftPmResolution.SwiftPmCli>>.Ignored;
            }

            // A missing tool fails the manifest with SwiftPmNotAvailable rather than ignoring it.
            if (!_installedToolsValidator.IsAvailableFor<SwiftPmActivator<TContext>>(DependencyType.SWIFTPM, this))
            {
                throw new PrerequisiteException("Swift Package Manager is not available", ResolvingModuleType.SwiftPm,
                    DependencyResolverStatus.SwiftPmNotAvailable);
            }

            // For example, ProjectPath /repo with manifest pkg/Package.swift gives /repo/pkg; a
            // root-level Package.swift has an empty folder part and gives /repo itself.
            var projectDirectory = Path.Combine(context.ProjectPath, Path.GetDirectoryName(value.ManifestFileRelativePath) ?? "");
            var args = SwiftPmResolution.BuildArgs<SwiftPmResolution.SwiftPmCli>(projectDirectory, value.ManifestFileRelativePath);
            SwiftPmResolution.CheckFolders(projectDirectory, Path.GetFileName(value.ManifestFileRelativePath));

            // The key is per manifest path, so only one cleanup is added per manifest; the
            // Disposable deletes the output file, if present, when it is disposed.
            context.GetOrAddContextValue($"SwiftPmActivator_{value.ManifestFileRelativePath}_OUTPUT",
                () => new Disposable(() =>
                {
                    // Remove swift package manager output file if exists
                    if (File.Exists(args.OutputFilePath))
                    {
                        File.Delete(args.OutputFilePath);
                    }
                }, _logger));

            return OptionalValue.AsOptional(args);
        }
    }
}
