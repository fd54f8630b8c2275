/*
 * Wires the container of one scan: the sub-modules, the services the branches use, one connector
 * per payload type, the steps, and the aggregation at the end. Connectors are single instances, so
 * within one container every step that outputs a type and every step that takes it meet at the
 * same connector. The flow runs from folder-analysis parameters to the analyzed file collection,
 * then from each manifest configuration to the generic resolver, Docker, Carthage, four
 * command-line branches and the Maven fallback segment. Their results converge on the aggregation
 * connector. That connector reads the manifest count from the scan context at run time, so the
 * count has to be set before any manifest is sent.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Peldera.SourceResolver.DI;
using Peldera.SourceResolver.DependencyManagerServices.Carthage;
using Peldera.SourceResolver.DependencyManagerServices.Carthage.PackageDownloader.PackageServices;
using Peldera.SourceResolver.DependencyManagerServices.Docker;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor.Strategies;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DockerHub;
using Peldera.SourceResolver.DependencyManagerServices.Docker.ImageExtractor;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer.Strategies;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerDownloader;
using Peldera.SourceResolver.DependencyManagerServices.GoModules;
using Peldera.SourceResolver.DependencyManagerServices.Maven;
using Peldera.SourceResolver.DependencyManagerServices.Maven.MavenApi;
using Peldera.SourceResolver.HttpClient;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Local;
using Peldera.SourceResolver.Preprocessing.Manifests.CocoaPods;
using Peldera.SourceResolver.Services;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Registers the services of a scan and joins its pipeline: folder analysis, then every
    /// manifest through the resolvers and the package manager branches, up to one aggregation of
    /// their results.
    /// </summary>
    public sealed class SourceResolverRegistrar : Module
    {
        /// <summary>
        /// Given to the folder analyzer below as its string constructor parameter.
        /// </summary>
        public const string AnalyzedFilesContextKey = "ANALYZED_FILES";

        /// <summary>
        /// Number of manifests sent in a scan, which is the number of results the aggregation
        /// waits for.
        /// </summary>
        public const string ManifestsCountContextKey = "MANIFESTS_COUNT";

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<FolderAnalysisRegistrar>();
            builder.RegisterModule<DependencyResolverRegistrar>();
            RegisterBranchServices(builder);

            // One factory per container, which means one per scan.
            builder.RegisterType<ScanContextualPayloadFactory>().As<IScanContextualPayloadFactory>()
                .WithILoggerParameter().SingleInstance();

            // Each connector inits the steps that take its type when it is first resolved, so a
            // step's output port is the input port of the steps after it.
            RegisterConnector<FolderAnalyzerParameters>(builder);
            // Carries the output of the folder analysis; the resolver subscribes to this type to
            // collect the analyzed files.
            RegisterConnector<ICollection<FileMetadata>>(builder);
            // Every manifest the resolver sends enters here and is passed to every step registered
            // for this type.
            RegisterConnector<ManifestResolvingConfiguration>(builder);
            // Carries what the Maven segment produces to the converter step registered at the end
            // of Load.
            RegisterConnector<MavenDependencyServiceResolutionResult>(builder);
            // The count is read through a lambda each time a scan context is seen, not when the
            // container is built, so a value set after the build still counts. The steps that take
            // the aggregated collection are resolved once, when the connector is built. As a
            // single instance, it aggregates once per scan container.
            builder.Register(context => new AggregationConnector<ResolutionResults, IProjectContext>(
                    scanContext => scanContext.GetContextValue<int>(ManifestsCountContextKey),
                    context.Resolve<IEnumerable<IPipelineStep<ICollection<OptionalValue<ResolutionResults>>, IProjectContext>>>()))
                .AsSelf().AsImplementedInterfaces().SingleInstance();

            builder.RegisterPipelineStep<FolderAnalyzer<IProjectContext>, FolderAnalyzerParameters, IProjectContext>()
                .WithParameter(new TypedParameter(typeof(string), AnalyzedFilesContextKey));

            // Every manifest reaches each step below; a step leaves the manifests of other package
            // managers ignored, so each one is resolved once.
            builder.RegisterPipelineStep<DependencyResolvingService<IProjectContext>, ManifestResolvingConfiguration, IProjectContext>();
            builder.RegisterPipelineStep<DockerAnalyzer<IProjectContext>, ManifestResolvingConfiguration, IProjectContext>();
            builder.RegisterPipelineStep<CarthageAnalyzer<IProjectContext>, ManifestResolvingConfiguration, IProjectContext>();
            // The marker type ties each activator to its own command connector, command step and
            // analyzer, so the outputs of different tools stay apart.
            RegisterCommandLineBranch<IvyActivator<IProjectContext>, IvyAnalyzer<IProjectContext>, IvyResolution.IvyCli>(builder);
            RegisterCommandLineBranch<SwiftPmActivator<IProjectContext>, SwiftPmAnalyzer<IProjectContext>, SwiftPmResolution.SwiftPmCli>(builder);
            RegisterCommandLineBranch<CocoaPodsActivator<IProjectContext>, CocoaPodsAnalyzer<IProjectContext>, CocoaPodsResolution.CocoaPodsCli>(builder);
            RegisterCommandLineBranch<GoModulesActivator<IProjectContext>, GoModulesAnalyzer<IProjectContext>, GoModulesResolution.GoModulesCli>(builder);

            // Maven tries the native resolver first and falls back to mvn when it fails.
            builder.RegisterFallbackStepsIteratorPipelineSegment<ManifestResolvingConfiguration, MavenDependencyServiceResolutionResult, IProjectContext>(
                new MavenBranchModule(), MavenResolution.MavenDependencyResolutionScope,
                (configuration, _) => configuration.ResolveOptions.DependencyType == DependencyType.MAVEN && !configuration.IsIgnored,
                step => step is NativeMavenApiActivator<IProjectContext> ? 0 : 1);
            // Converts the Maven segment's result into the common resolution result.
            builder.RegisterPipelineStep<MavenResolutionResultsConvertor<IProjectContext>, MavenDependencyServiceResolutionResult, IProjectContext>();
        }

        /// <summary>
        /// These use Autofac's default lifetime, a new instance per dependency. Two registrations
        /// share ILayerPackageResolver and two share IDistributionFileParser. Resolving an
        /// IEnumerable of either interface yields both implementations, while resolving it singly
        /// yields the last one registered.
        /// </summary>
        private static void RegisterBranchServices(ContainerBuilder builder)
        {
            builder.RegisterType<CommandLineInstalledToolsValidator>().As<IInstalledToolsValidator>();
            builder.RegisterType<IvyReportFileParser>().As<IIvyReportFileParser>();
            builder.RegisterType<PodfileLockParser>().As<IPodfileLockParser>();
            builder.RegisterType<GradlePreRequisiteCheckerFactory>().As<IGradlePreRequisiteCheckerFactory>();
            builder.RegisterType<CarthageHierarchyBuilder>().As<ICarthageHierarchyBuilder>();
            builder.RegisterType<CarthagePackageDownloaderService>().As<ICarthagePackageDownloaderService>();
            builder.RegisterType<CarthageGithubPackageService>().As<ICarthageGithubPackageService>();
            builder.RegisterType<CarthageGitPackageService>().As<ICarthageGitPackageService>();
            builder.RegisterType<HttpClientHandler>().As<IHttpClient>();
            builder.RegisterType<DockerHubInteractor>().As<IDockerHubInteractor>();
            builder.RegisterType<ImageExtractor>().As<IImageExtractor>();
            builder.RegisterType<LayerDownloaderService>().As<ILayerDownloader>();
            builder.RegisterType<LayerAnalyzer>().As<ILayerAnalyzer>();
            builder.RegisterType<DpkgResolver>().As<ILayerPackageResolver>();
            builder.RegisterType<AlpineResolver>().As<ILayerPackageResolver>();
            builder.RegisterType<DistributionExtractor>().As<IDistributionExtractor>();
            builder.RegisterType<OsReleaseParser>().As<IDistributionFileParser>();
            builder.RegisterType<LsbReleaseParser>().As<IDistributionFileParser>();
        }

        /// <summary>
        /// A single instance per container, registered under itself and every interface it
        /// implements, so anything resolving one of those interfaces for T gets the same object.
        /// </summary>
        private static void RegisterConnector<T>(ContainerBuilder builder) =>
            builder.RegisterType<PassThroughConnector<T, IProjectContext>>().AsSelf().AsImplementedInterfaces().SingleInstance();

        /// <summary>
        /// An activator turns a manifest into a package manager command, the command's step runs it,
        /// and the analyzer reads its output into a resolution result.
        /// </summary>
        private static void RegisterCommandLineBranch<TActivator, TAnalyzer, TMarker>(ContainerBuilder builder)
            where TActivator : IPipelineStep<ManifestResolvingConfiguration, IProjectContext>
            where TAnalyzer : IPipelineStep<DependencyCommandOutput<TMarker>, IProjectContext>
        {
            // The activator takes manifests, the command line between them runs the tool, and the
            // analyzer takes the command's output; all three share TMarker.
            builder.RegisterPipelineStep<TActivator, ManifestResolvingConfiguration, IProjectContext>();
            RegisterCommandLine<TMarker>(builder);
            builder.RegisterPipelineStep<TAnalyzer, DependencyCommandOutput<TMarker>, IProjectContext>();
        }

        private static void RegisterCommandLine<TMarker>(ContainerBuilder builder)
        {
            // Registered under its own type only. The output port for command arguments is the
            // command connector on the next line, so activators send through that connector.
            builder.RegisterType<PassThroughConnector<DependencyCommandArguments<TMarker>, IProjectContext>>().AsSelf().SingleInstance();
            builder.RegisterType<DependencyCommandConnector<TMarker, IProjectContext>>()
                .As<IOutputPort<DependencyCommandArguments<TMarker>, IProjectContext>>().SingleInstance();
            // One wrapper per marker, whose step the command connector can reach through
            // ICommandLineStep of that marker.
            builder.RegisterType<CommandLineStepWrapper<TMarker, IProjectContext>>().As<ICommandLineStep<TMarker, IProjectContext>>().SingleInstance();
            // The command output for this marker gets its own connector, which feeds the analyzer
            // registered for the same marker.
            RegisterConnector<DependencyCommandOutput<TMarker>>(builder);
        }

        /// <summary>
        /// The Maven steps, run one after another by the fallback segment in a scope of their own,
        /// whose results go back to the segment.
        /// </summary>
        private sealed class MavenBranchModule : Module, IBranchModule
        {
            /// <summary>
            /// Both activators are registered by type only, not as pipeline steps, so manifests
            /// reach them only when the fallback segment invokes them.
            /// </summary>
            public IEnumerable<Type> BranchInputStepTypes { get; } =
                new[] {typeof(NativeMavenApiActivator<IProjectContext>), typeof(MavenActivator<IProjectContext>)};

            protected override void Load(ContainerBuilder builder)
            {
                builder.RegisterType<NativeMavenApiActivator<IProjectContext>>().AsSelf().SingleInstance();
                builder.RegisterType<MavenActivator<IProjectContext>>().AsSelf().SingleInstance();
                // The two markers give the native API and mvn separate command lines, so each
                // output reaches only its own analyzer.
                RegisterCommandLine<MavenResolution.NativeMavenApi>(builder);
                RegisterCommandLine<MavenResolution.MavenCli>(builder);
                builder.RegisterPipelineStep<NativeMavenApiAnalyzer<IProjectContext>, DependencyCommandOutput<MavenResolution.NativeMavenApi>, IProjectContext>();
                builder.RegisterPipelineStep<MavenAnalyzer<IProjectContext>, DependencyCommandOutput<MavenResolution.MavenCli>, IProjectContext>();
            }
        }
    }
}
