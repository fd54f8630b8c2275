/*
 * Resolves container images for a Docker manifest in the scan pipeline: Init subscribes to the
 * input port, and each payload runs through AnalyzeFile inside a logging span, with the result
 * sent to the output port. AnalyzeFile uses DockerActivator to register the manifest and read the
 * container file, then asks the image extractor for the image list. It downloads each image's
 * layers into a scan-scoped temporary folder, then fills every image's packages and distribution
 * from those layers. All per-image lookups share one string key built by ImageKey, so the
 * download, package and distribution dictionaries line up.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.DependencyManagerServices.Docker.DistributionExtractor;
using Peldera.SourceResolver.DependencyManagerServices.Docker.ImageExtractor;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerAnalyzer;
using Peldera.SourceResolver.DependencyManagerServices.Docker.LayerDownloader;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker
{
    /// <summary>
    /// Reads a container file, downloads layers for each image it references, and reports the
    /// images found.
    /// </summary>
    public sealed class DockerAnalyzer<TContext> : IPipelineStep<ManifestResolvingConfiguration, TContext> where TContext : IScanContext
    {
        /// <summary>
        /// Prefix of the per-scan download folder; DownloadLayers appends a random suffix to it.
        /// </summary>
        private const string ImageFolder = "images";
        private readonly IOutputPort<ResolutionResults, TContext> _outputPort;
        private readonly IFileSystem _fileSystem;
        private readonly IImageExtractor _imageExtractor;
        private readonly ILayerDownloader _layerDownloader;
        private readonly ILayerAnalyzer _layerAnalyzer;
        private readonly IDistributionExtractor _distributionExtractor;
        private readonly IExtendedLogger _logger;

        public DockerAnalyzer(IOutputPort<ResolutionResults, TContext> outputPort,
            IFileSystem fileSystem, IImageExtractor imageExtractor, ILayerDownloader layerDownloader,
            ILayerAnalyzer layerAnalyzer, IDistributionExtractor distributionExtractor, IExtendedLogger logger)
        {
            _outputPort = outputPort;
            _fileSystem = fileSystem;
            _imageExtractor = imageExtractor;
            _layerDownloader = layerDownloader;
            _layerAnalyzer = layerAnalyzer;
            _distributionExtractor = distributionExtractor;
            _logger = logger;
        }

        public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort)
        {
            return inputPort.SubscribeAsync(HandleInputPayload);
        }

        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload)
        {
            // The span covers both the analysis and the send, because Process runs AnalyzeFile
            // before SendAsync is called.
            return _logger.CaptureSpan("AnalyzedFileSend", () => _outputPort.SendAsync(payload.Process(AnalyzeFile)));
        }

        /// <summary>
        /// Registers the manifest and scope before filtering, as the Go activator does; a
        /// non-Docker or ignored manifest yields Ignored.
        /// </summary>
        private OptionalValue<string> DockerActivator(
            ManifestResolvingConfiguration manifestResolvingConfiguration, TContext scanContext)
        {
            scanContext.AddManifestFile(manifestResolvingConfiguration.ManifestFileRelativePath, DockerResolution.ManifestFileContextKey);
            scanContext.CreateNewNestedScope(DockerResolution.DockerResolutionScope);

            // The type pattern also binds the options used below; any one of the three conditions
            // is enough to skip the manifest.
            if (manifestResolvingConfiguration.ResolveOptions is not IDockerResolveOptions options
                || manifestResolvingConfiguration.IsIgnored
                || manifestResolvingConfiguration.ResolveOptions.DependencyType != DependencyType.DOCKER)
            {
                return OptionalValue<string>.Ignored;
            }

            // The whole container file text becomes the value handed to the image extractor.
            return _fileSystem.ReadFile(options.ContainerFile).AsOptional();
        }

        private OptionalValue<ResolutionResults> AnalyzeFile(ManifestResolvingConfiguration value, TContext context)
        {
            // Only the content and the ignore flag are used; an ignored manifest still leaves its
            // registration and nested scope in the context.
            var (containerFile, _, ignore) = DockerActivator(value, context);
            if (ignore)
            {
                return OptionalValue<ResolutionResults>.Ignored;
            }

            // The path is read back through the same context key that DockerActivator registered
            // the manifest under.
            var containerResolutionResult = new ContainerResolutionResult
            {
                DockerFilePath = context.GetContextValue<string>(DockerResolution.ManifestFileContextKey)
            };

            _logger.Info("Dockerfile Path: " + containerResolutionResult.DockerFilePath);

            // ToList fixes the image objects, so the loop below sets Packages and Distribution on
            // the same instances that are added to the result.
            var convertedResults = _imageExtractor.GetImageNames(containerFile).ToList();
            // Blocks on the async download; the step itself runs synchronously inside Process.
            var layersPerImage = DownloadLayers(context, convertedResults).Result;

            var packages = AnalyzeLayers(layersPerImage);
            var distributions = ExtractDistributions(layersPerImage);
            foreach (var image in convertedResults)
            {
                // The indexers cannot miss, because DownloadLayers added a key for every image;
                // images with equal name, tag and alias share one entry.
                image.Packages = packages[ImageKey(image)];
                image.Distribution = distributions[ImageKey(image)];
            }

            containerResolutionResult.Images.AddRange(convertedResults);

            _logger.Info($"Found {containerResolutionResult.Images.Count} images");
            _logger.Debug("Resolved images: \n" +
                          string.Join("\n", convertedResults.Select(x => $"Image: {x.ImageName} Version: {x.Tag}")));

            return new ResolutionResults(containerResolutionResult).AsOptional();
        }

        private async Task<IDictionary<string, IEnumerable<string>>> DownloadLayers(TContext context,
            IEnumerable<ResolvedContainerImage> convertedResults)
        {
            var downloadedLayers = new Dictionary<string, IEnumerable<string>>();

            // Layers are downloaded into an "images-*" folder of this scan next to the container
            // file (a root-level file uses the project path); the scan context removes it at the end.
            var manifestDirectory = Path.GetDirectoryName(context.GetContextValue<string>(DockerResolution.ManifestFileContextKey)) ??
                                    string.Empty;

            // Path.GetRandomFileName yields an eight-character name with a three-character
            // extension, and dropping the extension gives a folder named images- followed by eight
            // characters. An empty manifest directory leaves just the project path.
            var tempDirectory = Path.Combine(context.ProjectPath, manifestDirectory, ImageFolder + "-" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
            // The folder path doubles as the context key, so the disposable folder is registered
            // with the context, which owns its cleanup.
            var imagesPath = context.GetOrAddContextValue(tempDirectory, () => new DisposableFolder(tempDirectory, _logger)).Create();

            foreach (var image in convertedResults)
            {
                var layers = await _layerDownloader.DownloadLayers(image, imagesPath.Path);
                // When two images share a key, TryAdd keeps the first download; the later download
                // still runs, but its layer list is dropped.
                downloadedLayers.TryAdd(ImageKey(image), layers!);
            }

            return downloadedLayers;
        }

        private Dictionary<string, IEnumerable<Dtos.SystemPackageDto>> AnalyzeLayers(
            IDictionary<string, IEnumerable<string>> layersPerImage)
        {
            var result = new Dictionary<string, IEnumerable<Dtos.SystemPackageDto>>();

            foreach (var (image, layers) in layersPerImage)
            {
                // A layer that changes the packages holds the whole package database, and the
                // manifest lists the newest layer first, so the first database found is the image's.
                result.Add(image, layers.Select(_layerAnalyzer.GetPackages).FirstOrDefault(packages => packages.Any())
                                  ?? Enumerable.Empty<Dtos.SystemPackageDto>());
            }

            return result;
        }

        private static string ImageKey(ResolvedContainerImage image) => image.ImageName + "@" + image.Tag + "-" + image.Alias;

        private Dictionary<string, string> ExtractDistributions(IDictionary<string, IEnumerable<string>> layersPerImage)
        {
            var result = new Dictionary<string, string>();
            foreach (var (image, layers) in layersPerImage)
            {
                // The distribution is taken from the last layer; an image with no layers passes
                // null to the extractor.
                var lastLayer = layers.LastOrDefault();
                // Add cannot collide here, because the keys come from a dictionary.
                result.Add(image, _distributionExtractor.GetDistribution(lastLayer!));
            }

            return result;
        }
    }
}
