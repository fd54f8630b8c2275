/*
 * A pipeline step that turns each manifest configuration into the arguments for a Go module graph
 * command. Init subscribes the handler to the input port. Each payload is processed inside a
 * logging span, and the result goes to the output port. Processing records the manifest in the
 * context and opens a nested scope. It returns Ignored for ignored or non-Go manifests and throws
 * when Go is unavailable. For files that should not be resolved it returns empty command
 * arguments. Otherwise it may download dependencies, builds the graph arguments and registers a
 * cleanup of their output file in the context.
 */
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Services;
using System.Threading.Tasks;
using Peldera.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver.DependencyManagerServices.GoModules
{
    public class GoModulesActivator<TContext> : IPipelineStep<ManifestResolvingConfiguration, TContext> where TContext : IScanContext
    {
        private readonly IOutputPort<DependencyCommandArguments<GoModulesResolution.GoModulesCli>, TContext> _outputPort;
        private readonly IGoModulesCommandExecutor _goModulesCommandExecutor;
        private readonly IInstalledToolsValidator _installedToolsValidator;
        private readonly IExtendedLogger _logger;

        public GoModulesActivator(
            IOutputPort<DependencyCommandArguments<GoModulesResolution.GoModulesCli>, TContext> outputPort,
            IGoModulesCommandExecutor goModulesCommandExecutor, IInstalledToolsValidator installedToolsValidator, IExtendedLogger logger)
        {
            _goModulesCommandExecutor = goModulesCommandExecutor;
            _installedToolsValidator = installedToolsValidator;
            _outputPort = outputPort;
            _logger = logger;
        }

        public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort)
        {
            // Nothing reaches HandleInputPayload until Init has subscribed it, so Init must run
            // before payloads flow.
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload)
        {
            return _logger.CaptureSpan("GoModulesActivator", () =>
                _outputPort.SendAsync(payload.Process(PrepareGoModulesCliExecution)));
        }

        private static bool ManifestShouldBeIgnored(ManifestResolvingConfiguration value)
        {
            return value.IsIgnored || value.ResolveOptions.DependencyType != DependencyType.GOMODULES;
        }

        private OptionalValue<DependencyCommandArguments<GoModulesResolution.GoModulesCli>>
            PrepareGoModulesCliExecution(ManifestResolvingConfiguration value, TContext context)
        {
            // These two calls come before the ignore check, so ignored and non-Go manifests are
            // also recorded and still get a nested scope.
            context.AddManifestFile(value.ManifestFileRelativePath, GoModulesResolution.ManifestFileContextKey);
            context.CreateNewNestedScope(nameof(GoModulesResolution.GoModulesCli));

            // The pattern both filters and binds options: when ResolveOptions does not implement
            // IGoModulesResolveOptions, the manifest is ignored in the same way as a flagged or
            // non-GOMODULES one.
            if (value.ResolveOptions is not IGoModulesResolveOptions options || ManifestShouldBeIgnored(value))
            {
                return OptionalValue<DependencyCommandArguments<GoModulesResolution.GoModulesCli>>.Ignored;
            }

            // The tool check comes after the ignore check, so manifests of other types never need
            // Go installed.
            if (!_installedToolsValidator.IsAvailableFor<GoModulesActivator<TContext>>(DependencyType.GOMODULES, this))
            {
                throw new PrerequisiteException("Go Modules is not available", ResolvingModuleType.GoModules,
                    DependencyResolverStatus.GoModulesNotAvailable);
            }

            // For ProjectPath "/repo" and manifest "svc/go.mod" the directory is "/repo/svc". A
            // manifest at the project root gives an empty directory name, so the project path
            // itself is used.
            var workingDirectory = Path.Combine(context.ProjectPath, Path.GetDirectoryName(value.ManifestFileRelativePath) ?? "");

            if (options.FileShouldNotBeResolved)
            {
                return GetShouldNotBeResolvedResult(workingDirectory, value.ManifestFileRelativePath);
            }

            // Without a lock file, dependencies are downloaded first. The executor only logs a
            // warning if that fails, so the graph arguments are still built.
            if (options.LockFile == null)
            {
                _goModulesCommandExecutor.GenerateGoSum(workingDirectory);
            }

            var dependencyCommandArguments =
                _goModulesCommandExecutor.GenerateGraph<GoModulesResolution.GoModulesCli>(workingDirectory,
                    value.ManifestFileRelativePath);

            // The key includes the manifest path, so each manifest gets its own cleanup entry, and
            // GetOrAdd registers it only once per key. The Disposable deletes the graph output
            // file, if one exists, when it is disposed.
            context.GetOrAddContextValue($"{nameof(GoModulesActivator<TContext>)}_{value.ManifestFileRelativePath}_OUTPUT",
                () => new Disposable(() =>
                {
                    if (File.Exists(dependencyCommandArguments.OutputFilePath))
                    {
                        File.Delete(dependencyCommandArguments.OutputFilePath);
                    }
                }, _logger));

            return dependencyCommandArguments.AsOptional();
        }

        private OptionalValue<DependencyCommandArguments<GoModulesResolution.GoModulesCli>>
            GetShouldNotBeResolvedResult(string workingDirectory, string manifestFileRelativePath)
        {
            // The command and its arguments are empty strings, while RetrieveAllOutput is still
            // set, as it is for the real graph command.
            return new OptionalValue<DependencyCommandArguments<GoModulesResolution.GoModulesCli>>(
                new (workingDirectory, string.Empty, string.Empty, manifestFileRelativePath){RetrieveAllOutput = true}, null, false);
        }
    }
}
