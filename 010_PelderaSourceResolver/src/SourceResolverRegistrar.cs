using System.Collections.Generic;
using Autofac;
using Peldera.SourceResolver.DI;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Local;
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

            builder.RegisterType<ScanContextualPayloadFactory>().As<IScanContextualPayloadFactory>()
                .WithILoggerParameter().SingleInstance();

            // Each connector inits the steps that take its type when it is first resolved, so a
            // step's output port is the input port of the steps after it.
            builder.RegisterGeneric(typeof(PassThroughConnector<,>)).AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.Register(context => new AggregationConnector<ResolutionResults, IProjectContext>(
                    scanContext => scanContext.GetContextValue<int>(ManifestsCountContextKey),
                    context.Resolve<IEnumerable<IPipelineStep<ICollection<OptionalValue<ResolutionResults>>, IProjectContext>>>()))
                .AsSelf().AsImplementedInterfaces().SingleInstance();

            builder.RegisterPipelineStep<FolderAnalyzer<IProjectContext>, FolderAnalyzerParameters, IProjectContext>()
                .WithParameter(new TypedParameter(typeof(string), AnalyzedFilesContextKey));
            builder.RegisterPipelineStep<DependencyResolvingService<IProjectContext>, ManifestResolvingConfiguration, IProjectContext>();
        }
    }
}
