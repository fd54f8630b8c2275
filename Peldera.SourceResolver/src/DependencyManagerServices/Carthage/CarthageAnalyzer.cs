/*
 * Feeds one Carthage manifest configuration at a time into the shared dependency resolution
 * service and sends the result on through the pipeline. Each payload from the input port is
 * handled inside a tracing span. CarthageActivator first opens a nested context scope and records
 * the manifest paths on the context. If the configuration passes the validity check, the service
 * is reset and the three manifest files are read concurrently into one content object.
 * ICarthageHierarchyBuilder then fills the tree. One of two End methods, picked by a scan
 * argument, turns the service state into ResolutionResults for the output port.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;
using Peldera.SourceResolver.Pipeline.Local;
namespace Peldera.SourceResolver.DependencyManagerServices.Carthage
{
    /// <summary>
    /// Holds the nested scope name and the three context keys derived from it; for example,
    /// ManifestFileContextKey evaluates to "CarthageResolution_MANIFEST_FILE".
    /// </summary>
    public static class CarthageResolution
    {
        public const string CarthageResolutionScope = "CarthageResolution";
        
        /// <summary>
        /// These are static readonly rather than const because they are built by string
        /// interpolation.
        /// </summary>
        public static readonly string ManifestFileContextKey = $"{CarthageResolutionScope}_MANIFEST_FILE";
        public static readonly string PrivateManifestFileContextKey = $"{CarthageResolutionScope}_PRIVATE_MANIFEST_FILE";
        public static readonly string ResolvedManifestFileContextKey = $"{CarthageResolutionScope}_RESOLVED_MANIFEST_FILE";
    }

	public sealed class CarthageAnalyzer<TContext> : IPipelineStep<ManifestResolvingConfiguration, TContext>
    where TContext : IScanContext
    {
        private readonly IExtendedLogger _logger;
        private readonly IOutputPort<ResolutionResults, TContext> _outputPort;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly ICarthageHierarchyBuilder _carthageHierarchyBuilder;
        private readonly IScanArguments _scanArguments;

        
        public CarthageAnalyzer(IExtendedLogger logger, IOutputPort<ResolutionResults, TContext> outputPort, IDependencyResolutionService dependencyResolutionService, ICarthageHierarchyBuilder carthageHierarchyBuilder, IScanArguments scanArguments)
        {
            _logger = logger;
            _outputPort = outputPort;
            _dependencyResolutionService = dependencyResolutionService;
            _carthageHierarchyBuilder = carthageHierarchyBuilder;
            _scanArguments = scanArguments;
        }


        /// <summary>
        /// Nothing is processed until this subscription is made; every payload the input port
        /// delivers afterwards goes through HandleInputPayload.
        /// </summary>
        public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort) => inputPort.SubscribeAsync(HandleInputPayload);

        /// <summary>
        /// nameof on the closed generic type gives just "CarthageAnalyzer", so every TContext
        /// shares one span name, recorded with span type "CustomSpan".
        /// </summary>
        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload) =>
            _logger.CaptureSpan(nameof(CarthageAnalyzer<TContext>),
                    () => SendAsync(payload),
                    "CustomSpan"
            );

        /// <summary>
        /// Whatever payload.Process returns for GetResolutionResults is sent with no check here, so
        /// Ignored results also reach the output port.
        /// </summary>
        private Task SendAsync(IContextualPayload<ManifestResolvingConfiguration, TContext> payload) => _outputPort.SendAsync(payload.Process(GetResolutionResults));

        /// <summary>
        /// Passes only when the configuration is not ignored, carries Carthage resolve options, is
        /// of type CARTHAGE and names a manifest path. CarthageActivator repeats the same test for
        /// its early return.
        /// </summary>
        private static bool IsValid(ManifestResolvingConfiguration value) =>
            !value.IsIgnored
            && value.ResolveOptions is ICarthageResolveOptions
            && value.ResolveOptions.DependencyType == DependencyType.CARTHAGE
            && !string.IsNullOrEmpty(value.ManifestFileRelativePath);

        private OptionalValue<ResolutionResults> GetResolutionResults(ManifestResolvingConfiguration value, TContext context)
        {
            // The activator runs before the validity check, so the nested scope is opened even for
            // a configuration later returned as Ignored. The main manifest path is also recorded
            // whenever a relative path is present.
            var (manifest, privateManifest, resolvedFile) = CarthageActivator(value, context);

            if (!IsValid(value))
            {
                return OptionalValue<ResolutionResults>.Ignored;
            }
            // Both branches fill the service the same way and differ only in which End method
            // collects the tree.
            if (_scanArguments.ShouldUseNewTreeStructure)
                return GetResolutionResultsNewTree(value, context, (manifest, privateManifest, resolvedFile));
            return GetResultsOldTree(value, context, (manifest, privateManifest, resolvedFile));
        }

        /// <summary>
        /// An ignored, blank or nonexistent path yields an empty string instead of an error, so a
        /// missing optional manifest reads as empty content.
        /// </summary>
        private static Task<string> GetContentFromOptionalManifestFile(OptionalValue<string> optionalPath) => 
            !optionalPath.IsIgnored
            && !string.IsNullOrWhiteSpace(optionalPath.Value)
            && File.Exists(optionalPath.Value) 
                ? new StreamReader(optionalPath.Value).ReadToEndAsync() 
                : Task.FromResult(string.Empty);

        private OptionalValue<ResolutionResults> GetResolutionResultsNewTree(
            ManifestResolvingConfiguration value,
            TContext context, 
            (OptionalValue<string> manifest, OptionalValue<string> privateManifest, OptionalValue<string> resolvedFile) manifests)
        {
            PopulateDependencyResolutionServiceTree(value, context, manifests);
            // This runs even when population failed, so the results then carry the FailedToResolve
            // status and message set in the catch block.
            return new ResolutionResults(_dependencyResolutionService.EndDependencyResolution()).AsOptional();
        }

        private void PopulateDependencyResolutionServiceTree(ManifestResolvingConfiguration value, TContext context,
            (OptionalValue<string> manifest, OptionalValue<string> privateManifest, OptionalValue<string> resolvedFile) manifests)
        {
            // One injected service instance serves every payload, so it is reset before this
            // manifest's settings and dependencies go in.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Carthage);
            _dependencyResolutionService.SetPackageManagerFile(value.ManifestFileRelativePath);
            // For example, ProjectPath "/src" and manifest "ios/Cartfile" give "/src/ios". A bare
            // "Cartfile" gives an empty directory name, so the result is "/src".
            var projectPath = Path.Combine(context.ProjectPath, Path.GetDirectoryName(value.ManifestFileRelativePath)
                                                                ?? string.Empty);
            var (manifestOptionalPath, privateManifestOptionalPath, resolvedFileOptionalPath) = manifests;
            
            try
            {
                // All three reads start before any wait, so they run concurrently. WaitAll blocks
                // until all finish and rethrows any read failure wrapped in an AggregateException,
                // which the catch block below handles.
                var cartfileContentTask = GetContentFromOptionalManifestFile(manifestOptionalPath);
                var privateCartfileContentTask = GetContentFromOptionalManifestFile(privateManifestOptionalPath);
                var resolvedFileContentTask = GetContentFromOptionalManifestFile(resolvedFileOptionalPath);

                Task.WaitAll(new[] {
                    cartfileContentTask, 
                    privateCartfileContentTask, 
                    resolvedFileContentTask
                });

                var filesContent =
                    new CarthageProjectFilesContent(projectPath, cartfileContentTask.Result,
                        privateCartfileContentTask.Result, resolvedFileContentTask.Result);
                _carthageHierarchyBuilder.BuildHierarchy(_dependencyResolutionService, filesContent);
                // Sets FullResults after building, unless PartialResults was set while building
                // for sources outside GitHub.
                if (_dependencyResolutionService.GetDependencyResolverStatus() != DependencyResolverStatus.PartialResults)
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FullResults);
            }
            catch (Exception e)
            {
                // The catch covers both the file reads and the hierarchy build. Nothing is
                // rethrown, so the caller still ends resolution and returns a result carrying a
                // message such as "CarthageAnalyzer failed - <error text>".
                _logger.Error(e.Message, e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.FailedToResolve);
                _dependencyResolutionService.SetMessage($"{nameof(CarthageAnalyzer<TContext>)} failed - {e.Message}");
            }
        }

        private OptionalValue<ResolutionResults> GetResultsOldTree(ManifestResolvingConfiguration value, TContext context,  (OptionalValue<string> manifest, OptionalValue<string> privateManifest, OptionalValue<string> resolvedFile) manifests)
        {
            PopulateDependencyResolutionServiceTree(value, context, manifests);
            return new ResolutionResults(_dependencyResolutionService.EndDependencyResolutionOldTree()).AsOptional();
        }

        /// <summary>
        /// Ignored paths are skipped, so the context only gains entries for manifests that were
        /// actually configured.
        /// </summary>
        private static void AddManifest(TContext context, OptionalValue<string> manifestPath, string manifestContextKey)
        {
            if (!manifestPath.IsIgnored)
            {
                context.AddManifestFile(manifestPath.Value, manifestContextKey);
            }
        }

        /// <summary>
        /// Returns three optional paths: main manifest, private manifest and resolved manifest. On
        /// any invalid configuration all three are Ignored, though the scope and main path may
        /// already have been added to the context.
        /// </summary>
        private static (OptionalValue<string> manifest, OptionalValue<string> privateManifest,
            OptionalValue<string> resolvedFile) CarthageActivator(ManifestResolvingConfiguration value, TContext context)
        {
            context.CreateNewNestedScope(CarthageResolution.CarthageResolutionScope);

            // Only the main manifest is joined to context.ProjectPath. For example, "/src" plus
            // "Cartfile" gives "/src/Cartfile".
            OptionalValue<string> manifestPath = !string.IsNullOrEmpty(value.ManifestFileRelativePath) ? Path.Combine(context.ProjectPath, value.ManifestFileRelativePath).AsOptional() : OptionalValue<string>.Ignored;
            AddManifest(context, manifestPath, CarthageResolution.ManifestFileContextKey);

            if (value.ResolveOptions is not ICarthageResolveOptions carthageResolveOptions
                || value.ResolveOptions.DependencyType != DependencyType.CARTHAGE
                || string.IsNullOrEmpty(value.ManifestFileRelativePath)
                || value.IsIgnored)
            {
                return (OptionalValue<string>.Ignored, OptionalValue<string>.Ignored, OptionalValue<string>.Ignored);
            }

            // The private and resolved paths are used exactly as the resolve options give them,
            // without being joined to ProjectPath. A null option becomes Ignored.
            OptionalValue<string> privateManifestPath = carthageResolveOptions.PrivateManifestFile?.AsOptional() ?? OptionalValue<string>.Ignored;
            AddManifest(context, privateManifestPath, CarthageResolution.PrivateManifestFileContextKey);

            OptionalValue<string> resolvedFilePath = carthageResolveOptions.ResolvedManifestFile?.AsOptional() ?? OptionalValue<string>.Ignored;
            AddManifest(context, resolvedFilePath, CarthageResolution.ResolvedManifestFileContextKey);

            return (manifestPath, privateManifestPath, resolvedFilePath);
        }
    }
}
