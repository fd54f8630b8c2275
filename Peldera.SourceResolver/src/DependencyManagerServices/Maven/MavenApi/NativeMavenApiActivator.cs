/*
 * Builds, for each Maven manifest, the command line that runs the bundled maven-resolver
 * executable, and sends it on as DependencyCommandArguments for the step that runs it. Each
 * payload first records the manifest and opens a nested scope in the scan context. Ignored or
 * non-Maven manifests then go out as Ignored, and a missing resolver tool throws a prerequisite
 * error. Otherwise the context supplies the scan's shared local repository folder, a fresh temp
 * output file is chosen, and the context also keeps a disposable that deletes that file when the
 * context is disposed. Init must subscribe before any payload arrives.
 */
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.UserManagement;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.CommandLineExecution.Abstractions;

namespace Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi
{
    /// <summary>
    /// Pipeline step that builds the command line for the bundled native maven-resolver.
    /// </summary>
    public sealed class NativeMavenApiActivator<TContext>
        : IPipelineStep<ManifestResolvingConfiguration, TContext>
            where TContext : IScanContext
    {
        /// <summary>
        /// Receives one command-argument value, or Ignored, for each manifest payload.
        /// </summary>
        private readonly IOutputPort<DependencyCommandArguments<MavenResolution.NativeMavenApi>, TContext> _outputPort;
        private readonly IUserContext _userContext;
        private readonly IInstalledToolsValidator _installedToolsValidator;
        private readonly IExtendedLogger _logger;

        public NativeMavenApiActivator(
            IOutputPort<DependencyCommandArguments<MavenResolution.NativeMavenApi>, TContext> outputPort,
            IUserContext userContext,
            IInstalledToolsValidator installedToolsValidator,
            IExtendedLogger logger)
        {
            _outputPort = outputPort;
            _userContext = userContext;
            _installedToolsValidator = installedToolsValidator;
            _logger = logger;
        }

        public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload)
        {
            // The span named after this class wraps both building the arguments and sending them
            // on.
            return _logger.CaptureSpan(nameof(NativeMavenApiActivator<TContext>), () =>
                _outputPort.SendAsync(
                    payload.Process((value, context) => PrepareNativeMavenCliExecution(context, value))));
        }

        private OptionalValue<DependencyCommandArguments<MavenResolution.NativeMavenApi>> PrepareNativeMavenCliExecution(TContext context,
            ManifestResolvingConfiguration value)
        {
            // The manifest is recorded and a nested scope is created even for ignored manifests,
            // because this runs before the ignore check.
            context.AddManifestFile(value.ManifestFileRelativePath, MavenResolution.ManifestFileContextKey);
            context.CreateNewNestedScope("NativeMavenApi");
            
            // Ignored is sent on rather than thrown, so the command step gets nothing to run for
            // this manifest.
            if (value.IsIgnored || value.ResolveOptions.DependencyType != DependencyType.MAVEN)
            {
                return OptionalValue<DependencyCommandArguments<MavenResolution.NativeMavenApi>>.Ignored;
            }

            // Fails the manifest with a prerequisite error instead of returning Ignored, so a
            // missing tool is reported.
            if (!_installedToolsValidator.IsAvailableFor<NativeMavenApiActivator<TContext>>(DependencyType.MAVEN, this))
            {
                throw new PrerequisiteException("Native API maven-resolver tool is not available", ResolvingModuleType.Maven,
                    DependencyResolverStatus.MavenNotAvailable);
            }

            // GetOrAddLocalRepository keys the folder on one constant, so every manifest in the
            // same scan is resolved against the same repository folder under the project path.
            var localRepositoryFolder = context.GetOrAddLocalRepository(_logger);
            // Stored in the context so the folder is disposed with the scan.
            context.GetOrAddContextValue($"{nameof(NativeMavenApiActivator<TContext>)}_{localRepositoryFolder}", () => localRepositoryFolder);
            // Each manifest gets its own temp file, so resolver runs on different manifests do not
            // overwrite one another's output.
            var outputFilePath = _userContext.GetTempFilePath();
            // Registers deletion of the temp output file when the context is disposed.
            context.GetOrAddContextValue($"{nameof(NativeMavenApiActivator<TContext>)}_{value.ManifestFileRelativePath}_OUTPUT",
                () => new Disposable(() =>
                {
                    if (File.Exists(outputFilePath))
                    {
                        File.Delete(outputFilePath);
                    }
                }, _logger));

            // The relative manifest path is used, which works because the command runs with the
            // project path as its working directory.
            var manifestFilePath = PathUtil.SanitizeFilePath(value.ManifestFileRelativePath);
            // The resolver is started by its absolute path next to the calling assembly, with -p
            // for the manifest, -l for the local repository and -o for the file the JSON result is
            // written to.
            var commandArgs = $@"{MavenResolution.MavenResolverExecutablePath} -p {manifestFilePath} -l {
                localRepositoryFolder} -o {outputFilePath}";

            // The output path is passed along so the analyzer reads the result from that file, and
            // CaptureError keeps standard error so the analyzer can put it in its failure message.
            return new DependencyCommandArguments<MavenResolution.NativeMavenApi>(context.ProjectPath, commandArgs, outputFilePath,
                value.ManifestFileRelativePath) { CaptureError = true }.AsOptional();
        }
    }
}
