/*
 * Resolves one project folder into a single result by building a fresh Autofac container for the
 * scan and driving the pipeline it wires. It validates the input, lists the manifests from the
 * folder's files, and sends one folder-analysis request. It then sends every manifest and waits
 * for the single aggregated list of their outcomes. Each wait uses a TaskCompletionSource that is
 * completed by a subscription on the matching input port. The project context goes out with every
 * payload and carries the diagnostics and the manifest count the aggregation reads. The context is
 * disposed whether the scan succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Autofac.Extensions;
using Peldera.SourceResolver.Exceptions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Services;
using Peldera.SourceResolver.UserManagement;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Runs one scan through the pipeline: the folder analysis first, then every manifest found, one
    /// after another, until each has given its resolution result.
    /// </summary>
    public sealed class SourceResolver : ISourceResolver
    {
        private readonly ISourceResolverContextProvider _contextProvider;
        /// <summary>
        /// The permissions manager is kept across scans and registered into each scan's container
        /// as an existing instance.
        /// </summary>
        private readonly IPermissionsManager _permissionsManager;
        private readonly IExtendedLogger _logger;

        public SourceResolver(ISourceResolverContextProvider contextProvider, IPermissionsManager permissionsManager,
            IExtendedLogger logger)
        {
            _contextProvider = contextProvider;
            _permissionsManager = permissionsManager;
            _logger = logger;
        }

        /// <summary>
        /// Throws before creating any context if the path is null, blank or not an existing
        /// directory, or if the arguments are null. The result gathers scan metadata, the analyzed
        /// files, the dependency results with nulls dropped, and the container results with nulls
        /// dropped.
        /// </summary>
        public async Task<SourceResolverResult> ScanProjectAsync(string projectPath, ScanArguments scanArguments)
        {
            Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            Ensure.DirectoryExists(projectPath);

            // Captured before the contexts are created, so the recorded start covers their
            // creation too.
            var startTime = DateTime.UtcNow;
            // The same user context object is registered below under three interfaces, so the user
            // context, the command interceptor and the file system utility used by the steps are
            // one instance.
            var userContext = _contextProvider.GetUserContext(scanArguments);
            // Created before the try block: if creation throws, there is nothing for the finally
            // block to dispose.
            var context = await _contextProvider.CreateProjectContext(projectPath, scanArguments);
            try
            {
                // The services of a scan see its arguments and user context, and the pipeline steps
                // they feed are built anew for each scan, so every scan has a container of its own.
                var builder = new ContainerBuilder();
                builder.RegisterModule<SourceResolverRegistrar>();
                // Registered both as IScanArguments and as the concrete type, so steps can depend
                // on either.
                builder.RegisterInstance(scanArguments).As<IScanArguments>().AsSelf();
                builder.RegisterInstance(userContext).As<IUserContext>().As<ICommandExecutionInterceptor>()
                    .As<IFileSystemUtility>();
                builder.RegisterInstance(_permissionsManager).As<IPermissionsManager>();
                builder.RegisterExtendedLoggerModule();
                // The container lives until the end of the try block, after both pipeline stages
                // have been awaited and the result built. Only then does the finally block dispose
                // the context.
                await using var scanScope = builder.Build();
                var payloadFactory = scanScope.Resolve<IScanContextualPayloadFactory>();
                var resolutionManager = scanScope.Resolve<IDependencyResolutionManager>();
                // Manifests are listed before the folder analysis runs, so they come only from
                // files already present in the project folder.
                var manifests = GetManifests(resolutionManager, projectPath, scanArguments);

                // The folder analysis is awaited in full before any manifest is sent. Its include
                // pattern is the one the resolution manager builds from its resolvers.
                var analyzedFiles = await AnalyzeFolderAsync(scanScope, payloadFactory, context,
                    resolutionManager.GetAllResolverRequiredFilesPattern(), scanArguments);
                var resolutionResults = await ResolveManifestsAsync(scanScope, payloadFactory, context, manifests);

                return new SourceResolverResult
                {
                    ScanMetadata = new ScanMetadata
                    {
                        ScanPath = projectPath,
                        StartTime = startTime,
                        ScanArguments = scanArguments,
                        ScanDiagnostics = context.GetRootDiagnosticsScope().GetCollectedMetadata()
                    },
                    AnalyzedFiles = analyzedFiles.ToList(),
                    DependencyResolutionResults = resolutionResults.Select(r => r.DependencyResolutionResult)
                        .Where(r => r != null).Select(r => WithoutDevelopmentDependencies(r, scanArguments)).ToList(),
                    ContainerResolutionResults = resolutionResults.Select(r => r.ContainerResolutionResult)
                        .Where(r => r != null).ToList()
                };
            }
            finally
            {
                // Disposing the context removes the folders the scan extracted or created.
                (context as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Lists the manifests before any archive is extracted; those the user excluded, matched on
        /// the full path as the folder analysis does, are kept as ignored manifests, so that their
        /// results say so.
        /// </summary>
        private static IReadOnlyCollection<ManifestResolvingConfiguration> GetManifests(
            IDependencyResolutionManager resolutionManager, string projectPath, ScanArguments scanArguments)
        {
            // Walks every subfolder. Each path is made relative to the project, for example
            // project /p and file /p/a/pom.xml give a/pom.xml.
            var relativeFilePaths = Directory.GetFiles(projectPath, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(projectPath, file))
                .ToList();
            // The manager decides which of these files are manifests and how each is resolved; the
            // result is keyed by relative path.
            var configuration = resolutionManager.GenerateDependencyResolutionConfiguration(relativeFilePaths,
                projectPath, scanArguments);

            // Each key becomes one configuration. The third argument marks it ignored when the
            // full path, for example /p/a/pom.xml for key a/pom.xml, matches a user exclude
            // pattern.
            return configuration.FileResolveConfigurations
                .Select(file => new ManifestResolvingConfiguration(file.Key, OptionsOfTheChosenResolver(file.Value),
                    scanArguments.ExcludePatterns.IsMatchingAnyPattern(Path.Combine(projectPath, file.Key))))
                .ToList();
        }

        /// <summary>
        /// The resolving service picks a resolver by the package manager of the options, so a
        /// resolver that an analyzer chose for another package manager (yarn for a package.json)
        /// gets options of its own.
        /// </summary>
        private static ResolveOptions OptionsOfTheChosenResolver(ResolvingConfiguration configuration) =>
            configuration.DependencyResolver != null &&
            configuration.DependencyResolver.DependencyType != configuration.ResolveOptions.DependencyType
                ? new ResolveOptions(configuration.DependencyResolver.DependencyType)
                : configuration.ResolveOptions;

        /// <summary>
        /// Sends one folder-analysis payload and returns the file metadata collection that comes
        /// back on the matching input port. If that payload carries an error, the error is
        /// rethrown.
        /// </summary>
        private async Task<ICollection<FileMetadata>> AnalyzeFolderAsync(ILifetimeScope scanScope,
            IScanContextualPayloadFactory payloadFactory, IProjectContext context, ScanFilePattern manifestsPattern,
            ScanArguments scanArguments)
        {
            // Completed by the first payload to arrive. TrySetResult makes any later payload a
            // no-op instead of an exception.
            var analyzed = new TaskCompletionSource<IContextualPayload<ICollection<FileMetadata>, IProjectContext>>();
            // The subscription is made before the request is sent, so a result delivered while
            // SendAsync is still running is not lost. It is disposed when the method returns.
            using var subscription = scanScope.Resolve<IInputPort<ICollection<FileMetadata>, IProjectContext>>()
                .Subscribe(payload =>
                {
                    analyzed.TrySetResult(payload);
                    return Task.CompletedTask;
                });

            await scanScope.Resolve<IOutputPort<FolderAnalyzerParameters, IProjectContext>>().SendAsync(
                payloadFactory.Create(context, new FolderAnalyzerParameters
                {
                    IncludePattern = manifestsPattern,
                    UserExcludePattern = scanArguments.ExcludePatterns
                }));

            ICollection<FileMetadata> analyzedFiles = null;
            Exception error = null;
            // The payload holds either a value or an error. Only the matching handler runs, so
            // exactly one of the two locals is set.
            var payloadResult = await analyzed.Task;
            payloadResult.HandleValue((files, _) => analyzedFiles = files);
            // One level of wrapping is removed so the caller sees the analyzer's own exception.
            payloadResult.HandleError((e, _) => error = e.InnerException ?? e);
            if (error != null)
            {
                // The exception leaves ScanProjectAsync after its finally block has disposed the
                // context.
                throw error;
            }

            // A value payload that carries null still yields an empty collection, so the caller
            // never gets null.
            return analyzedFiles ?? new List<FileMetadata>();
        }

        private async Task<IReadOnlyCollection<ResolutionResults>> ResolveManifestsAsync(ILifetimeScope scanScope,
            IScanContextualPayloadFactory payloadFactory, IProjectContext context,
            IReadOnlyCollection<ManifestResolvingConfiguration> manifests)
        {
            // With no manifests nothing is sent, so no aggregate would ever arrive; returning here
            // avoids awaiting one.
            if (!manifests.Any())
            {
                return new List<ResolutionResults>();
            }

            _logger.Info($"Found {manifests.Count} manifest files to resolve");
            // This must be set before the first send, because the aggregation reads the count from
            // this context to know how many outcomes to wait for. For example, with 3 manifests it
            // emits one collection after the third outcome. GetOrAdd leaves an existing value in
            // place.
            context.GetOrAddContextValue(SourceResolverRegistrar.ManifestsCountContextKey,
                () => new PipelineContextValue<int>(manifests.Count));

            var aggregated = new TaskCompletionSource<ICollection<OptionalValue<ResolutionResults>>>();
            using var subscription = scanScope
                .Resolve<IInputPort<ICollection<OptionalValue<ResolutionResults>>, IProjectContext>>()
                .Subscribe(payload =>
                {
                    // Only a value payload completes the source. Each item is an OptionalValue
                    // holding either a manifest's results or the exception it failed with.
                    payload.HandleValue((results, _) => aggregated.TrySetResult(results));
                    return Task.CompletedTask;
                });

            // Sent one at a time: the branches keep the current manifest in the scan context.
            var resolutionInput = scanScope.Resolve<IOutputPort<ManifestResolvingConfiguration, IProjectContext>>();
            // Each send is awaited before the next manifest goes out, so at most one manifest is
            // in flight at a time.
            foreach (var manifest in manifests)
            {
                await resolutionInput.SendAsync(payloadFactory.Create(context, manifest));
            }

            // Failed items are turned into results of their own, so the list keeps one entry per
            // aggregated item.
            return (await aggregated.Task).Select(ToResolutionResults).ToList();
        }

        /// <summary>
        /// With IgnoreDevDependencies set, the development dependencies are left out of the result.
        /// </summary>
        private static DependencyResolutionResult WithoutDevelopmentDependencies(DependencyResolutionResult result,
            ScanArguments scanArguments)
        {
            // Only V1 results are filtered; any other result type is returned unchanged even when
            // the flag is set.
            if (scanArguments.IgnoreDevDependencies && result is DependencyResolutionResultV1 resultV1)
            {
                resultV1.Dependencies.RemoveAll(dependency => dependency.IsDevelopment);
            }

            return result;
        }

        /// <summary>
        /// A failed resolution becomes a result of its manifest that carries the failure status and
        /// message.
        /// </summary>
        private ResolutionResults ToResolutionResults(OptionalValue<ResolutionResults> result)
        {
            // A successful item is returned as is.
            if (result.Exception == null)
            {
                return result.Value;
            }

            // One level of wrapping is removed, so both the log entry and the message name the
            // underlying failure.
            var failure = result.Exception.InnerException ?? result.Exception;
            _logger.Error("Dependency resolution failed", failure);
            // A PackageManagerException supplies the module type and status. Any other failure
            // gets Unknown and FailedToResolve.
            var packageManagerException = failure as PackageManagerException;
            return new ResolutionResults(new DependencyResolutionResultV1
            {
                PackageManagerFile = ((result.Exception as ScanPipelineException)?.Input as IManifestFileResolveParams)
                    ?.ManifestFileRelativePath,
                ResolvingModuleType = packageManagerException?.ResolvingModuleType ?? ResolvingModuleType.Unknown,
                DependencyResolverStatus = packageManagerException?.Status ?? DependencyResolverStatus.FailedToResolve,
                Message = failure.Message
            });
        }
    }
}
