/*
 * Turns each manifest configuration arriving on the input port into a resolution result and
 * forwards it to the output port. Init subscribes HandleInputPayload, which runs
 * TryResolvingDependenciesForSingleConfig on the payload and sends the outcome. A configuration is
 * handled in one of three ways. It may be reported as user excluded, or dropped for the types
 * listed in IsIgnored. Otherwise it is handed to the first registered resolver of its dependency
 * type whose file patterns match the manifest path. When no resolver matches, a result carrying an
 * absent-resolver status is built instead. The resolver map is built once in the constructor and
 * only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Autofac.Features.Metadata;
using JetBrains.Annotations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Pipeline step that consumes ManifestResolvingConfiguration payloads and produces
    /// ResolutionResults for the same context type.
    /// </summary>
    public sealed class DependencyResolvingService<TContext> : IPipelineStep<ManifestResolvingConfiguration, TContext>
        where TContext : IScanContext
    {
        private readonly IOutputPort<ResolutionResults, TContext> _outputPort;
        private readonly IDictionary<DependencyType, IList<Lazy<IDependencyResolver>>> _dependencyResolverImports;
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;

        /// <summary>
        /// Grouping reads lazy.Value, so every imported resolver is created while this service is
        /// constructed. Cast keeps only the Lazy&lt;IDependencyResolver&gt; part of each import,
        /// and the metadata is not used after that.
        /// </summary>
        public DependencyResolvingService(
            IOutputPort<ResolutionResults, TContext> outputPort,
            IEnumerable<Lazy<IDependencyResolver, DependencyResolverMetadata>> dependencyResolverImports,
            IScanArguments scanArguments,
            IExtendedLogger logger)
        {
            _outputPort = outputPort;
            _scanArguments = scanArguments;
            _logger = logger;
            // Resolvers are grouped by the package manager they resolve, keeping registration
            // order, so that the first one whose patterns match wins later on. A type with no
            // registered resolver has no key at all, and lookup then yields null.
            _dependencyResolverImports =
                dependencyResolverImports.GroupBy(lazy => lazy.Value.DependencyType)
                    .ToDictionary(group => group.Key, group => (IList<Lazy<IDependencyResolver>>) group.Cast<Lazy<IDependencyResolver>>().ToImmutableList());
        }

        /// <summary>
        /// Nothing reaches HandleInputPayload until Init has subscribed it to the input port.
        /// </summary>
        public Task Init(
            IInputPort<ManifestResolvingConfiguration, TContext> inputPort) =>
            inputPort.SubscribeAsync(HandleInputPayload);


        private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload)
        {
            // The resolving function is given the payload's configuration and context, and its
            // OptionalValue result becomes the payload that is sent on.
            var scanResultsPayload =
                payload.Process<ResolutionResults>(TryResolvingDependenciesForSingleConfig);

            // Only the send to the output port runs inside the span named
            // DependencyResolvingService.
            return _logger.CaptureSpan("DependencyResolvingService", () => _outputPort.SendAsync(scanResultsPayload));
        }

        private OptionalValue<ResolutionResults> TryResolvingDependenciesForSingleConfig(
            ManifestResolvingConfiguration config, TContext context)
        {
            // Check if hard coded ignore operation has been made,
            // for file paths ('package.json', etc.) that we have a resolver for thus causing the resolver to be invoked
            // but we want the resolving to be ignored.
            if (config.IsIgnored)
            {
                // The excluded file is still reported. Its module type comes from its dependency
                // type, and any type other than Maven, Npm, Python or NuGet gets the enum default.
                var results = new DependencyResolutionResultV1
                {
                    PackageManagerFile = config.ManifestFileRelativePath,
                    ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType),
                    DependencyResolverStatus = DependencyResolverStatus.UserExcluded
                };

                return new ResolutionResults(results).AsOptional();
            }

            // These types are dropped without any result at all, unlike config.IsIgnored above,
            // which still reports the file with the status UserExcluded.
            if (IsIgnored(config))
                return OptionalValue<ResolutionResults>.Ignored;

            // Each manifest gets its own nested metadata scope named after its relative path, for
            // example ResolveDependenciesForFile[src/package.json]. The using declaration disposes
            // the scope once resolving returns or throws.
            using var internalScope =
                context.CreateNewNestedScope($"ResolveDependenciesForFile[{config.ManifestFileRelativePath}]");
            // ProjectPath becomes the base directory, so it must be a non-blank path to an
            // existing directory or the checks in ResolveDependenciesForFile fail.
            var resolutionResult = ResolveDependenciesForFile(config, context.ProjectPath, internalScope);
            return new ResolutionResults(resolutionResult).AsOptional();
        }

        /// <summary>
        /// Maven, Docker, Ivy, Carthage, SwiftPM, CocoaPods and GoModules are never resolved in
        /// this step: their own pipeline branches resolve them.
        /// </summary>
        private static bool IsIgnored(ManifestResolvingConfiguration config)
        {
            switch (config.ResolveOptions.DependencyType)
            {
                case DependencyType.MAVEN:
                case DependencyType.DOCKER:
                case DependencyType.IVY:
                case DependencyType.CARTHAGE:
                case DependencyType.SWIFTPM:
                case DependencyType.COCOAPODS:
                case DependencyType.GOMODULES:
                    return true;
                // Every other type, including NPM, PYTHON and NUGET, goes on to resolver lookup.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gives the status reported when no resolver matches a manifest. Types not listed here
        /// report ShouldNotBeResolved.
        /// </summary>
        private DependencyResolverStatus AbsentResolverTypeToStatus(DependencyType type)
        {
            // Used only when GetMatchingDependencyResolver finds nothing. For example, an NPM
            // manifest that no NPM resolver pattern matches reports NpmNotAvailable with module
            // type Npm.
            switch (type)
            {
                case DependencyType.MAVEN:
                    return DependencyResolverStatus.MavenNotAvailable;
                case DependencyType.NPM:
                    return DependencyResolverStatus.NpmNotAvailable;
                case DependencyType.PYTHON:
                    return DependencyResolverStatus.PipNotAvailable;
                case DependencyType.NUGET:
                    return DependencyResolverStatus.NugetNotAvailable;
                default:
                    return DependencyResolverStatus.ShouldNotBeResolved;
            }
        }

        /// <summary>
        /// Pairs with AbsentResolverTypeToStatus for excluded or unmatched manifests. The four
        /// package managers map one to one, and every other type gets default(ResolvingModuleType).
        /// </summary>
        private ResolvingModuleType AbsentResolverTypeToModuleType(DependencyType type)
        {
            switch (type)
            {
                case DependencyType.MAVEN:
                    return ResolvingModuleType.Maven;
                case DependencyType.NPM:
                    return ResolvingModuleType.Npm;
                case DependencyType.PYTHON:
                    return ResolvingModuleType.Pip;
                case DependencyType.NUGET:
                    return ResolvingModuleType.Nuget;
                default:
                    return default;
            }
        }
        
        /// <summary>
        /// Also yields null when the type has resolvers but none of their patterns match the
        /// manifest path; the caller then reports that case through the absent-resolver statuses.
        /// </summary>
        private IDependencyResolver GetMatchingDependencyResolver(ManifestResolvingConfiguration config)
        {
            if (!_dependencyResolverImports.TryGetValue(config.ResolveOptions.DependencyType,
                out var resolverImports))
                return null;

            // The resolver with the correct supported file pattern is taken.
            return resolverImports.FirstOrDefault(dr =>
                dr.Value.SupportedFilePatterns.IsMatchingAnyPattern(config.ManifestFileRelativePath))?.Value;
        }

        [CanBeNull]
        private DependencyResolutionResult ResolveDependenciesForFile(ManifestResolvingConfiguration config,
            string baseDirectory, IScanMetadataCollectionScope internalScope)
        {
            // These checks run before the try block, so their failures are not logged by the catch
            // below.
            Ensure.NotNull(nameof(config), config);
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.DirectoryExists(baseDirectory);

            try
            {
                var resolver = GetMatchingDependencyResolver(config);
                if (resolver == null)
                    return new DependencyResolutionResultV1()
                    {
                        PackageManagerFile = config.ManifestFileRelativePath,
                        ResolvingModuleType = AbsentResolverTypeToModuleType(config.ResolveOptions.DependencyType),
                        DependencyResolverStatus = AbsentResolverTypeToStatus(config.ResolveOptions.DependencyType)
                    };

                // ShouldUseNewTreeStructure chooses between the two resolver entry points, which
                // take the same four inputs in a different order.
                return _scanArguments.ShouldUseNewTreeStructure
                    ? resolver.ResolveDependenciesNewTree(internalScope, config.ResolveOptions, baseDirectory,
                        config.ManifestFileRelativePath)
                    : resolver.ResolveDependencies(baseDirectory, config.ManifestFileRelativePath,
                        config.ResolveOptions, internalScope);
            }
            catch (Exception e)
            {
                // The failure is logged with the manifest path and rethrown with a bare throw,
                // which keeps the original stack for the caller.
                _logger.Error("ResolveDependenciesForFile Failed for ResolveDependencies on " +
                              config.ManifestFileRelativePath, e);

                throw;
            }
        }
    }
}
