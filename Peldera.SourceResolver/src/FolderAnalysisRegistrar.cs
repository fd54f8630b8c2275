/*
 * Autofac module wiring folder analysis: both collectors are registered as IFingerprintCollector
 * and Autofac supplies them as the collection FingerprintService takes; collectors and the service
 * are shared, while the extractor types get a new instance per resolution.
 */
using Autofac;
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver
{
    public sealed class FolderAnalysisRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<JavascriptSha1Collector>().As<IFingerprintCollector>().SingleInstance();
            builder.RegisterType<Sha1Collector>().As<IFingerprintCollector>().SingleInstance();
            builder.RegisterType<FingerprintService>().As<IFingerprintService>().SingleInstance();
            builder.RegisterType<CompressedFileExtractorService>().As<ICompressedFileExtractor>().InstancePerDependency();
            builder.RegisterType<ZipFileExtractor>().As<IFileExtractor>().InstancePerDependency();
        }
    }
}
