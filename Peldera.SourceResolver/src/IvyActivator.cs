/*
 * Turns each Ivy manifest configuration into arguments for running the Ivy command line. Init
 * subscribes to the input port. Each payload is processed with its scan context, and the result,
 * either arguments or Ignored, is sent to the output port. Along the way the step registers the
 * manifest, opens a nested scope, prepares the build file, and creates a per-manifest reports
 * folder and output-file cleanup. It stores these values in the context for later steps.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.UserManagement;

namespace Peldera.SourceResolver
{
    public class IvyActivator<TContext> : IPipelineStep<ManifestResolvingConfiguration, TContext>
        where TContext : IScanContext
    {
        private readonly IOutputPort<DependencyCommandArguments<IvyResolution.IvyCli>, TContext> _outputPort;
        private readonly IInstalledToolsValidator _installedToolsValidator;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IPermissionsManager _permissionsManager;
        private readonly IUserContext _userContext;
        private readonly IScanArguments _scanArguments;
        private readonly IIvyProxyBuilder _proxyBuilder;

        public IvyActivator(IOutputPort<DependencyCommandArguments<IvyResolution.IvyCli>, TContext> outputPort,
            IInstalledToolsValidator installedToolsValidator,
            IExtendedLogger logger,
            IFileSystem fileSystem,
            IPermissionsManager permissionsManager,
            IUserContext userContext,
            IScanArguments scanArguments,
            IIvyProxyBuilder proxyBuilder)
        {
            _outputPort = outputPort;
            _installedToolsValidator = installedToolsValidator;
            _logger = logger;
            _fileSystem = fileSystem;
            _permissionsManager = permissionsManager;
            _userContext = userContext;
            _scanArguments = scanArguments;
            _proxyBuilder = proxyBuilder;
        }

        /// <summary>
        /// Nothing is processed until Init subscribes the handler.
        /// </summary>
        public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload)
        {
            // Wraps the work in an APM span named IvyActivator.
            return _logger.CaptureSpan("IvyActivator", () =>
            {
                var processedArgs = payload.Process(PrepareIvyCliExecution);

                return _outputPort.SendAsync(processedArgs);
            }, "CustomSpan");
        }

        private OptionalValue<DependencyCommandArguments<IvyResolution.IvyCli>> PrepareIvyCliExecution(ManifestResolvingConfiguration value, TContext context)
        {
            // The manifest is registered and the scope opened before the ignore check, so skipped
            // manifests still appear in the context.
            context.AddManifestFile(value.ManifestFileRelativePath, IvyResolution.ManifestFileKey);

            context.CreateNewNestedScope(nameof(IvyResolution));

            // The payload is ignored when the options are not Ivy options, the configuration is
            // flagged ignored, or its type is not IVY.
            if (!(value.ResolveOptions is IIvyResolveOptions options) ||
                (value.IsIgnored || value.ResolveOptions.DependencyType != DependencyType.IVY))
            {
                return OptionalValue<DependencyCommandArguments<IvyResolution.IvyCli>>.Ignored;
            }

            // Tool availability is checked only for manifests that will run.
            if (!_installedToolsValidator.IsAvailableFor<IvyActivator<TContext>>(DependencyType.IVY, this))
            {
                throw new PrerequisiteException("Ivy is not available", ResolvingModuleType.Ivy, DependencyResolverStatus.IvyNotAvailable);
            }

            // Null paths throw, but an empty ReportFilesDir is valid and puts the reports under
            // the project root.
            if (options.BuildFileRelativePath == null || options.ReportFilesDir == null)
            {
                throw new PrerequisiteException("build.xml file does not exist", ResolvingModuleType.Ivy, DependencyResolverStatus.PrerequisiteFailed);
            }

            var buildFileOriginalContent =
                IvyResolution.PrepareBuildFile(context.ProjectPath, options.BuildFileRelativePath, value.ManifestFileRelativePath, _fileSystem, _logger);

            // Add and update both store the same value, so a later manifest overwrites this key.
            context.AddOrUpdateContextValue(IvyResolution.BuildFileOriginalContentKey,
                () => buildFileOriginalContent,
                _ => buildFileOriginalContent);

            // Example: project /p with sub/build.xml gives /p/sub; a bare build.xml gives an empty
            // directory name and so /p.
            var buildFileDir = Path.Combine(context.ProjectPath,
                Path.GetDirectoryName(options.BuildFileRelativePath) ?? "");

            context.AddOrUpdateContextValue(IvyResolution.BuildFileRelativePathKey,
                () => options.BuildFileRelativePath,
                _ => options.BuildFileRelativePath);

            // Example: an empty ReportFilesDir gives /p/ivyReports, and out gives
            // /p/out/ivyReports.
            var ivyReportsFolderDir = string.Empty.Equals(options.ReportFilesDir) ?
                $"{context.ProjectPath}{Path.DirectorySeparatorChar}ivyReports"
                : $"{context.ProjectPath}{Path.DirectorySeparatorChar}{options.ReportFilesDir}{Path.DirectorySeparatorChar}ivyReports";

            var ivyReportsFolder = IvyResolution.CreateIvyReportsDisposableFolder(
                ivyReportsFolderDir,
                _userContext, _permissionsManager, _logger);

            // One key per manifest, so the end of the scan removes the report folder of each.
            context.AddOrUpdateContextValue(IvyResolution.IvyReportFilesFolderKey + value.ManifestFileRelativePath,
                () => ivyReportsFolder,
                _ => ivyReportsFolder);

            // Single key, so with several manifests it holds the last one's directory.
            context.AddOrUpdateContextValue(IvyResolution.IvyReportFilesDirKey,
                () => ivyReportsFolderDir, _ => ivyReportsFolderDir);

            // additionalArguments stays null when there is no IVY entry.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.IVY, out var additionalArguments);

            var args = IvyResolution.BuildArgs<IvyResolution.IvyCli>(buildFileDir, options.BuildFileRelativePath, value.ManifestFileRelativePath, additionalArguments);

            // GetOrAdd keyed by manifest registers one Disposable per manifest, which deletes the
            // Ivy output file if it exists when disposed.
            context.GetOrAddContextValue(
                "IvyActivator_" + value.ManifestFileRelativePath + "_OUTPUT",
                () => new Disposable(() =>
                {
                    if (File.Exists(args.OutputFilePath))
                    {
                        File.Delete(args.OutputFilePath);
                    }
                }, _logger));

            // Proxy settings reach Ivy as environment variables, and are set only when proxies are
            // configured.
            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                args.EnvironmentVariables = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            }

            return args.AsOptional();
        }
    }
}
