/*
 * Sets up the Autofac container for source resolution. It loads the resolution settings from
 * environment variables, then registers, for each package manager, its service, its dependency
 * resolver with usage metadata, its resolve-options analyzer, its fallback parsers and its proxy
 * builder. Lifetimes differ by kind: package-manager services and the JSON parser are built once
 * per container, the command-line service once per lifetime scope, and fallback, proxy and Go
 * modules helpers on every resolve. Interfaces with several registrations, such as
 * IResolveOptionsAnalyzer, are meant to be taken as collections, while pip factories,
 * pre-processors and fallback templates are picked by key.
 */
using Autofac;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.CommandLineExecution.Autofac;
using Peldera.CommandLineExecution.Implementations;
using Peldera.Infra;
using Peldera.SourceResolver.Carthage;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Parser;
using Peldera.SourceResolver.DependencyManagerServices.Gradle.Fallback.Templates;
using Peldera.SourceResolver.DependencyManagerServices.GoModules;
using Peldera.SourceResolver.DependencyManagerServices.Sbt;
using Peldera.SourceResolver.DI;
using Peldera.SourceResolver.Pip;
using Peldera.SourceResolver.ScanConfiguration;
using Peldera.SourceResolver.UserManagement;
using Peldera.SourceResolver.Yarn;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// An Autofac module: once it is added with RegisterModule, Autofac calls Load while the
    /// container is being built, and every registration below goes into that builder.
    /// </summary>
    public sealed class DependencyResolverRegistrar : Autofac.Module
    {
        /// <summary>
        /// Static readonly rather than const, so other assemblies read the value at runtime instead
        /// of copying it in when they compile.
        /// </summary>
        public static readonly string UsePartialResultsKey = "usePartialResults";

        protected override void Load(ContainerBuilder builder)
        {
            // Settings are read from environment variables once, at container build time; a
            // variable changed afterwards is not seen by this container.
            var provider = new ConfigurationProvider();
            var resolveConfiguration = provider.LoadFromEnvironmentVariables<IResolutionConfiguration>();
            // A single object is registered under every interface it implements, so all consumers
            // of those interfaces share the same configuration instance.
            builder.RegisterInstance(resolveConfiguration).AsImplementedInterfaces();
            
            // SingleInstance makes Autofac build one object per container, so any state these
            // services hold lives as long as the container.
            builder.RegisterType<NpmService>().As<INpmService>().SingleInstance();
            builder.RegisterType<PipService>().As<IPipService>().SingleInstance();
            builder.RegisterType<YarnService>().As<IYarnService>().SingleInstance();
            builder.RegisterType<YarnDependenciesProvider>().As<IYarnDependenciesProvider>().SingleInstance();
            builder.RegisterType<BowerService>().As<IBowerService>().SingleInstance();
            builder.RegisterType<GradleService>().As<IGradleService>().SingleInstance();
            // The lambda runs only once because of SingleInstance. Autofac builds singletons in
            // the root scope, so the ICommandLineService and IFileSystem it resolves stay fixed
            // for the container's life, even though both are registered with shorter lifetimes
            // below.
            builder.Register(context =>
            {
                return new NugetService(
                    context.Resolve<ICommandLineService>(),
                    context.Resolve<IUserContext>(),
                    context.Resolve<IScanArguments>(),
                    context.Resolve<IFileSystem>());
            }).As<INugetService>().SingleInstance();
            builder.RegisterType<ComposerService>().As<IComposerService>().SingleInstance();
            builder.RegisterType<SbtService>().As<ISbtService>().SingleInstance();
            // No lifetime is given, so Autofac's default applies and each resolve of ILernaService
            // creates a new instance.
            builder.RegisterType<LernaService>().As<ILernaService>();

            builder.RegisterType<JsonParser>().As<IJsonFileParser>().SingleInstance();
            
            // Each resolver carries DependencyResolverMetadata whose DependencyType says whether
            // it handles runtime dependencies, tooling dependencies or both. Nothing reads these
            // values, but DependencyResolvingService takes the resolvers as
            // Lazy<IDependencyResolver, DependencyResolverMetadata>, which Autofac builds only for
            // a registration that has them; it groups the resolvers by their own DependencyType.
            builder.RegisterType<NpmDependencyResolver>().AsImplementedInterfaces().WithMetadata<DependencyResolverMetadata>(cfg =>
            {
                cfg.For(drm => drm.DependencyType, DependencyUsage.RuntimeAndTooling);
            });
            // Pip is the only resolver here tagged as Tooling alone.
            builder.RegisterType<Peldera.SourceResolver.Pip.PipDependencyResolver>().AsImplementedInterfaces()
                .WithMetadata<DependencyResolverMetadata>(cfg =>
                {
                    cfg.For(drm => drm.DependencyType, DependencyUsage.Tooling);
                });
            builder.RegisterType<NugetDependencyResolver>().AsImplementedInterfaces().WithMetadata<DependencyResolverMetadata>(cfg =>
            {
                cfg.For(drm => drm.DependencyType, DependencyUsage.Runtime);
            });
            builder.RegisterType<NugetLegacyDependencyResolver>().AsImplementedInterfaces().WithMetadata<DependencyResolverMetadata>(cfg =>
            {
                cfg.For(drm => drm.DependencyType, DependencyUsage.Runtime);
            });
            builder.RegisterType<BowerDependencyResolver>().AsImplementedInterfaces().WithMetadata<DependencyResolverMetadata>(cfg =>
            {
                cfg.For(drm => drm.DependencyType, DependencyUsage.RuntimeAndTooling);
            });
            builder.RegisterType<GradleDependencyResolver>().AsImplementedInterfaces().WithMetadata<DependencyResolverMetadata>(cfg =>
            {
                cfg.For(drm => drm.DependencyType, DependencyUsage.RuntimeAndTooling);
            });
            // AsSelf also lets consumers resolve YarnDependencyResolver by its concrete type,
            // besides its interfaces.
            builder.RegisterType<YarnDependencyResolver>().AsSelf().AsImplementedInterfaces().WithMetadata<DependencyResolverMetadata>(drc =>
            {
                drc.For(drm => drm.DependencyType, DependencyUsage.RuntimeAndTooling);
            });
            builder.RegisterType<ComposerDependencyResolver>().AsImplementedInterfaces()
                .WithMetadata<DependencyResolverMetadata>(cfg =>
                {
                    cfg.For(drm => drm.DependencyType, DependencyUsage.RuntimeAndTooling);
                });
            builder.RegisterType<SbtDependencyResolver>().AsImplementedInterfaces().WithMetadata<DependencyResolverMetadata>(cfg =>
            {
                cfg.For(drm => drm.DependencyType, DependencyUsage.RuntimeAndTooling);
            });
            // These configuration types are registered under all their interfaces and get
            // Autofac's default lifetime, a new instance on each resolve.
            builder.RegisterType<MavenDependencyResolutionConfiguration>().AsImplementedInterfaces();
            builder.RegisterType<DockerResolutionConfiguration>().AsImplementedInterfaces();
            builder.RegisterType<IvyResolutionConfiguration>().AsImplementedInterfaces();
            builder.RegisterType<SwiftPmResolutionConfiguration>().AsImplementedInterfaces();
            builder.RegisterType<CocoaPodsResolutionConfiguration>().AsImplementedInterfaces();
            builder.RegisterType<CarthageResolutionConfiguration>().AsImplementedInterfaces();
            builder.RegisterType<GoModulesResolutionConfiguration>().AsImplementedInterfaces();
            builder.RegisterType<GradleResolveOptions>().AsSelf();
            // Many types are registered as IResolveOptionsAnalyzer. Resolving
            // IEnumerable<IResolveOptionsAnalyzer> returns all of them in registration order,
            // while a single Resolve returns only the last one registered.
            builder.RegisterType<GradleResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<NpmResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<NugetResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<MavenResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<DockerResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<CocoaPodsResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<IvyResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<CarthageResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<BowerResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<SwiftPmResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<CocoaPodsResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            builder.RegisterType<GoModulesResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();
            // The manager and the configuration file provider get a new instance on each resolve.
            builder.RegisterType<DependencyResolutionManager>().As<IDependencyResolutionManager>();
            builder.RegisterType<ConfigurationFileProvider>().As<IConfigurationFileProvider>();

            // python extra arguments
            builder.RegisterType<PipExtraArgumentsProvider>().As<IPipExtraArgumentsProvider>();
            // python PipService
            builder.Register(context =>
            {
                // Keyed by PythonVersion.V2, so consumers obtain it by key, for example through
                // IIndex<PythonVersion, IPipServiceFactory>. The commands provider is created
                // directly with new rather than taken from the container, and it is the only
                // argument that differs from the V3 factory.
                return new PipServiceFactory(
                    new Pip2CommandsProvider(),
                    context.Resolve<ICommandLineService>(),
                    context.Resolve<IPipExtraArgumentsProvider>(),
                    context.Resolve<IScanArguments>(),
                    context.Resolve<IPipProxyBuilder>());
            }).Keyed<IPipServiceFactory>(PythonVersion.V2);
            // The same factory built with Pip3CommandsProvider and keyed by PythonVersion.V3; a
            // key with no registration cannot be resolved.
            builder.Register(context =>
            {
                return new PipServiceFactory(
                    new Pip3CommandsProvider(),
                    context.Resolve<ICommandLineService>(),
                    context.Resolve<IPipExtraArgumentsProvider>(),
                    context.Resolve<IScanArguments>(),
                    context.Resolve<IPipProxyBuilder>());
            }).Keyed<IPipServiceFactory>(PythonVersion.V3);
            // Registered after every other analyzer, so a plain Resolve<IResolveOptionsAnalyzer>
            // returns this one.
            builder.RegisterType<PipResolveOptionsAnalyzer>().As<IResolveOptionsAnalyzer>();

            // InstancePerLifetimeScope gives one command-line service per lifetime scope, shared
            // by everything resolved within that scope.
            builder.RegisterLocalCommandLineService().WithILoggerParameter().InstancePerLifetimeScope();

            // Npm fallback
            builder.RegisterType<NpmPartialResultFallbackService>().AsSelf().InstancePerDependency();
            // Composer fallback
            builder.RegisterType<ComposerPartialResultFallbackService>().AsSelf().InstancePerDependency();
            // Gradle fallback
            builder.RegisterType<GradleParserService>().As<IGradleParserService>();
            // Each pre-processor is reachable by its concrete type and also as IPreProcessor under
            // its string key; asking for a key that is not registered fails to resolve.
            builder.RegisterType<CommentsPreProcessor>().AsSelf().Keyed<IPreProcessor>("CommentsPreProcessor").InstancePerDependency();
            builder.RegisterType<DeprecatedMethodsPreProcessor>().AsSelf().Keyed<IPreProcessor>("DeprecatedMethodsPreProcessor").InstancePerDependency();
            builder.RegisterType<CommonTemplate>().AsSelf().InstancePerDependency();
            builder.RegisterType<AndroidTemplate>().AsSelf().InstancePerDependency();
            builder.RegisterType<DependenciesCleaner>().AsSelf();
            // The fallback templates are keyed by string as IFallbackTemplate, and their concrete
            // types are also available through AsSelf.
            builder.RegisterType<CommonTemplate>().AsSelf().Keyed<IFallbackTemplate>("CommonTemplate").InstancePerDependency();
            builder.RegisterType<AndroidTemplate>().AsSelf().Keyed<IFallbackTemplate>("AndroidTemplate").InstancePerDependency();
            // Fallback services are rebuilt on each resolve, so no state carries over between two
            // fallback runs.
            builder.RegisterType<GradleFallbackService>().As<IGradleFallbackService>().InstancePerDependency();
            builder.RegisterType<SbtFallbackService>().As<ISbtFallbackService>().InstancePerDependency();
            // Yarn fallback
            builder.RegisterType<YarnFallbackService>().As<IYarnFallbackService>().InstancePerDependency();
            builder.RegisterType<WorkspacesCollector>().AsSelf().InstancePerDependency();

            // A new FileSystem on each resolve, except inside singletons, which keep the first one
            // they receive.
            builder.RegisterType<FileSystem>().As<IFileSystem>().InstancePerDependency();
            builder.RegisterType<DependencyResolutionService>().As<IDependencyResolutionService>().InstancePerDependency();
            builder.RegisterType<ComposerDependenciesProvider>().As<IComposerDependenciesProvider>().InstancePerDependency();
            
            // Proxy
            builder.RegisterType<GradleProxyBuilder>().As<IGradleProxyBuilder>().InstancePerDependency();
            builder.RegisterType<MavenProxyBuilder>().As<IMavenProxyBuilder>().InstancePerDependency();
            builder.RegisterType<ComposerProxyBuilder>().As<IComposerProxyBuilder>().InstancePerDependency();
            builder.RegisterType<BowerProxyBuilder>().As<IBowerProxyBuilder>().InstancePerDependency();
            builder.RegisterType<IvyProxyBuilder>().As<IIvyProxyBuilder>().InstancePerDependency();
            builder.RegisterType<BowerProxyBuilder>().As<INpmProxyBuilder>().InstancePerDependency();
            builder.RegisterType<YarnProxyBuilder>().As<IYarnProxyBuilder>().InstancePerDependency();
            builder.RegisterType<SbtProxyBuilder>().As<ISbtProxyBuilder>().InstancePerDependency();
            // This is the IPipProxyBuilder that the two keyed pip factory lambdas above resolve.
            builder.RegisterType<PipProxyBuilder>().As<IPipProxyBuilder>().InstancePerDependency();
            builder.RegisterType<CocoaPodsProxyBuilder>().As<ICocoaPodsProxyBuilder>().InstancePerDependency();
            // Go modules
            builder.RegisterType<GoModulesCommandExecutor>().As<IGoModulesCommandExecutor>().InstancePerDependency();
            // The Go modules executor and parser are both created afresh on each resolve.
            builder.RegisterType<GoModulesParserService>().As<IGoModulesParserService>().InstancePerDependency();
        }
    }
}
