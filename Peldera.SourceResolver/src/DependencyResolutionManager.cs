/*
 * Builds, for each scanned file, the resolver and resolve options to use. The registered analyzers
 * run in order and their results are folded together. Each file name is then matched against the
 * registered resolution configurations to get defaults, and these only fill what the analyzers
 * left open. Merging changes and returns the first configuration passed in, so the order of the
 * arguments decides which side wins.
 */
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Model.Internal;
using MoreLinq.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldera.SourceResolver
{
    public sealed class DependencyResolutionManager : IDependencyResolutionManager
    {
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        private readonly IReadOnlyCollection<IResolveOptionsAnalyzer> _resolverConfigAnalyzers;
        private readonly IEnumerable<IDependencyResolutionConfiguration> _dependencyResolutionConfigurations;

        public DependencyResolutionManager(IEnumerable<IResolveOptionsAnalyzer> resolverConfigAnalyzers,
            IEnumerable<IDependencyResolutionConfiguration> dependencyResolutionConfigurations)
        {
            // Both inputs are copied into lists, so each is enumerated once here and later changes
            // to the source sequences are not seen.
            _resolverConfigAnalyzers = resolverConfigAnalyzers.ToList();
            _dependencyResolutionConfigurations = dependencyResolutionConfigurations.ToList();
        }

        public DependencyResolutionConfiguration GenerateDependencyResolutionConfiguration(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory, ScanArguments clientScanArguments)
        {
            // Analyzer results are built first because they take priority: the defaults are merged
            // into them, not the other way round.
            var taskAndOptions = GetResolvingOptions(relativeFilePaths, baseDirectory, clientScanArguments);
            var defaultSelectors = GetDefaultDependencyResolvers(relativeFilePaths);

            return MergeDependencyResolutionConfiguration(taskAndOptions, defaultSelectors);
        }

        public ScanFilePattern GetAllResolverRequiredFilesPattern()
        {
            var resolverRequiredFiles = new ScanFilePattern();

            // Every registered configuration adds its patterns, even one that is not an
            // IDependencyResolver and so can never be returned by GetResolverForFile.
            _dependencyResolutionConfigurations.ForEach(e => resolverRequiredFiles.AppendPatterns(e.SupportedFilePatterns));

            return resolverRequiredFiles;
        }

        public IDependencyResolver GetResolverForFile(string relativeFilePath)
        {
            // Only the file name is matched, so src/app/pom.xml is tested as pom.xml and a pattern
            // cannot tell directories apart. If several resolvers match, the first in registration
            // order wins, and null means that no resolver supports the file.
            return _dependencyResolutionConfigurations.OfType<IDependencyResolver>()
                .FirstOrDefault(e => e.SupportedFilePatterns.IsMatchingAnyPattern(Path.GetFileName(relativeFilePath)));
        }

        private DependencyResolutionConfiguration GetDefaultDependencyResolvers(IReadOnlyCollection<string> relativeFilePaths)
        {
            DependencyResolutionConfiguration dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            foreach (string relativeFilePath in relativeFilePaths)
            {
                IDependencyResolver dependencyResolver = GetResolverForFile(relativeFilePath);

                if (dependencyResolver != null)
                {
                    // This handles a path listed twice. The existing entry is updated, because
                    // calling Add again would throw on the duplicate key.
                    if (dependencyResolutionConfiguration.FileResolveConfigurations.TryGetValue(relativeFilePath, out var existingConfig))
                    {
                        existingConfig.DependencyResolver = dependencyResolver;
                        existingConfig.ResolveOptions ??= new ResolveOptions(dependencyResolver.DependencyType);
                    }
                    else
                    {
                        dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeFilePath, new ResolvingConfiguration
                        {
                            DependencyResolver = dependencyResolver,
                            ResolveOptions = new ResolveOptions(dependencyResolver.DependencyType)
                        });
                    }
                }
            }

            return dependencyResolutionConfiguration;
        }

        private DependencyResolutionConfiguration GetResolvingOptions(IReadOnlyCollection<string> relativeFilePaths, string baseDirectory, ScanArguments scanArguments)
        {
            DependencyResolutionConfiguration dependencyResolutionConfiguration = new DependencyResolutionConfiguration();

            foreach (IResolveOptionsAnalyzer analyzer in _resolverConfigAnalyzers)
            {
                try
                {
                    // Each analyzer's result is merged into the running total as the default side.
                    // An earlier analyzer's entry for a file therefore wins over a later one, and
                    // later analyzers only fill gaps.
                    DependencyResolutionConfiguration dependencyResolutionFromAnalyzer = analyzer.GenerateResolveOptions(relativeFilePaths, baseDirectory, scanArguments);
                    dependencyResolutionConfiguration = MergeDependencyResolutionConfiguration(dependencyResolutionConfiguration, dependencyResolutionFromAnalyzer);
                }
                catch (Exception ex)
                {
                    // A failing analyzer is logged and skipped, so its files fall back to later
                    // analyzers or to the name-matched defaults.
                    Logger.Warning($"Could not analyze resolve options with analyzer: {analyzer.GetType()}", ex);
                }
            }

            return dependencyResolutionConfiguration;
        }

        /// <summary>
        /// Changes and returns resolutionConfiguration. A file that is unknown there and not
        /// ignored gets the entry from defaultConfiguration. An entry that already exists gets a
        /// resolver only if it has none.
        /// </summary>
        private DependencyResolutionConfiguration MergeDependencyResolutionConfiguration(DependencyResolutionConfiguration resolutionConfiguration, DependencyResolutionConfiguration defaultConfiguration)
        {
            foreach ((string fileRelativePath, ResolvingConfiguration resolvingConfiguration) in defaultConfiguration.FileResolveConfigurations)
            {
                // If no configuration for file exists yet
                if (resolutionConfiguration.FileResolveConfigurations.ContainsKey(fileRelativePath) == false)
                {
                    // and the file is not supposed to be ignored
                    if (resolutionConfiguration.IgnoreFiles.Contains(fileRelativePath) == false)
                    {
                        // add the default configuration
                        resolutionConfiguration.FileResolveConfigurations.Add(fileRelativePath, resolvingConfiguration);
                    }
                }
                // otherwise there's a file override of the configuration
                else
                {
                    var resolveConfig = resolutionConfiguration.FileResolveConfigurations[fileRelativePath];

                    // If no selector is provided, use the default selector for this file
                    if (resolveConfig.DependencyResolver == null)
                    {
                        // Only the resolver is filled in, and the override's ResolveOptions stay
                        // as they are. For example, an analyzer entry for a/pom.xml with a null
                        // resolver gets the resolver matched by its file name and keeps its own
                        // options.
                        resolveConfig.DependencyResolver = resolvingConfiguration.DependencyResolver;
                    }
                }
            }

            // Merge ignored files
            foreach (var fileRelativePath in defaultConfiguration.IgnoreFiles)
            {
                // Only overwrite if they're no existing file configurations
                if (resolutionConfiguration.FileResolveConfigurations.ContainsKey(fileRelativePath) == false
                    && resolutionConfiguration.IgnoreFiles.Contains(fileRelativePath) == false)
                {
                    // An ignore from the default side is added only when the file has no
                    // configuration and is not already ignored. An explicit file configuration
                    // therefore always beats an ignore coming from defaultConfiguration.
                    resolutionConfiguration.IgnoreFiles.Add(fileRelativePath);
                }
            }

            return resolutionConfiguration;
        }
    }
}
