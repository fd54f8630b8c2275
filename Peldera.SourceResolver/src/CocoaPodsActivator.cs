/*
 * Turns each manifest configuration that reaches this pipeline step into command arguments for the
 * next step, and returns Ignored for manifests that are not CocoaPods. Init subscribes
 * HandleInputPayload to the input port. Each payload is processed inside a logging span, and the
 * result is sent to the output port. Preparation records the manifest and a nested scope in the
 * scan context. It checks that the pod tool is available unless a lock file was supplied, then
 * chooses between running pod install and a command that only lists Podfile.lock. Context keys
 * built from the manifest path carry a supplied lock file to the analyzer and register cleanup of
 * the command's output file.
 */
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Preprocessing.Manifests.CocoaPods;
using Peldera.SourceResolver.Services;
using static Peldera.SourceResolver.CocoaPodsResolution;

namespace Peldera.SourceResolver
{
    public sealed class CocoaPodsActivator<TContext> : IPipelineStep<ManifestResolvingConfiguration, TContext>
        where TContext : IScanContext
    {
        private readonly IOutputPort<DependencyCommandArguments<CocoaPodsCli>, TContext> _outputPort;
        private readonly IInstalledToolsValidator _installedToolsValidator;
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;
        private readonly ICocoaPodsProxyBuilder _proxyBuilder;

        public CocoaPodsActivator(
            IOutputPort<DependencyCommandArguments<CocoaPodsCli>, TContext> outputPort,
            IInstalledToolsValidator installedToolsValidator,
            IExtendedLogger logger,
            IScanArguments scanArguments,
            ICocoaPodsProxyBuilder proxyBuilder)
        {
            _outputPort = outputPort;
            _installedToolsValidator = installedToolsValidator;
            _logger = logger;
            _scanArguments = scanArguments;
            _proxyBuilder = proxyBuilder;
        }

        /// <summary>
        /// This is the only place HandleInputPayload is attached to the input port, so no payload
        /// is handled until Init has been called; the subscription task is returned to the caller.
        /// </summary>
        public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload)
        {
            // The span named CocoaPodsActivator wraps both the preparation and the send to the
            // output port.
            return _logger.CaptureSpan("CocoaPodsActivator",
                () => _outputPort.SendAsync(payload.Process(PrepareCocoaPodsCliExecution)));
        }

        private OptionalValue<DependencyCommandArguments<CocoaPodsCli>> PrepareCocoaPodsCliExecution(
            ManifestResolvingConfiguration value, TContext context)
        {
            // Manifest registration and the nested scope happen before the ignore check, so they
            // are recorded even for manifests that end up ignored.
            context.AddManifestFile(value.ManifestFileRelativePath, ManifestFileContextKey);
            context.CreateNewNestedScope(CocoaPodsResolutionScope);

            // The pattern match both filters and binds options. Options that are not
            // ICocoaPodsResolveOptions, a configuration marked ignored, or a dependency type other
            // than COCOAPODS all yield Ignored rather than an error.
            if (!(value.ResolveOptions is ICocoaPodsResolveOptions options)
                || value.IsIgnored
                || value.ResolveOptions.DependencyType != DependencyType.COCOAPODS)
            {
                return OptionalValue<DependencyCommandArguments<CocoaPodsCli>>.Ignored;
            }

            // The tool check is skipped when a lock file is supplied, because then no pod command
            // runs. Only without a lock file does a missing tool stop the scan with
            // PrerequisiteException.
            if (string.IsNullOrEmpty(options.LockFile) &&
                !_installedToolsValidator.IsAvailableFor<CocoaPodsActivator<TContext>>(
                    DependencyType.COCOAPODS, this))
            {
                throw new PrerequisiteException("CocoaPods is not available", ResolvingModuleType.CocoaPods,
                    DependencyResolverStatus.CocoaPodsNotAvailable);
            }

            if (!string.IsNullOrEmpty(options.LockFile))
            {
                // The supplied lock file is stored under the manifest's key, so the analyzer reads
                // it instead of the Podfile.lock next to the manifest.
                context.AddOrUpdateContextValue(CocoaPodsLockfile + value.ManifestFileRelativePath, () => options.LockFile,
                    (_) => options.LockFile);
            }

            // TryGetValue leaves cocoaPodsAdditionalArguments null when no extra COCOAPODS
            // arguments were given, and BuildArgs then formats the install command with nothing
            // after --allow-root.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.COCOAPODS,
                out var cocoaPodsAdditionalArguments);

            // For a manifest at the project root, such as Podfile, GetDirectoryName gives an empty
            // string, so the command runs in context.ProjectPath itself. The ?? also covers a null
            // result. For ios/App/Podfile the working directory is ProjectPath combined with
            // ios/App.
            var workingDirectory = Path.GetDirectoryName(value.ManifestFileRelativePath) ?? "";
            // With a supplied lock file, the command only lists Podfile.lock and the analyzer
            // reads the stored lock file instead. Otherwise pod install runs with any extra
            // arguments.
            var args = !string.IsNullOrEmpty(options.LockFile)
                ? BuildDummyArgs<CocoaPodsCli>(
                    Path.Combine(context.ProjectPath, workingDirectory), value.ManifestFileRelativePath)
                : BuildArgs<CocoaPodsCli>(Path.Combine(context.ProjectPath, workingDirectory),
                    value.ManifestFileRelativePath, cocoaPodsAdditionalArguments);

            // Environment variables are replaced with the proxy map only when at least one proxy
            // is configured; otherwise the arguments keep what their constructor set.
            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                args.EnvironmentVariables = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            }

            // GetOrAdd keyed by the manifest path registers one cleanup per manifest: a Disposable
            // whose action deletes the command's output file if it exists. A later payload for the
            // same manifest reuses the existing entry instead of adding another.
            context.GetOrAddContextValue(
                "CocoaPodsActivator_" + value.ManifestFileRelativePath + "_OUTPUT",
                () => new Disposable(() =>
                {
                    if (File.Exists(args.OutputFilePath))
                    {
                        File.Delete(args.OutputFilePath);
                    }
                }, _logger));

            return OptionalValue.AsOptional(args);
        }
    }
}
