/*
 * Builds the full resolver configuration for a source-resolving run from parsed command-line flags
 * and a loaded configuration. The shared flags are handled first by HandleCommonParsedFlags with
 * the caller's execution mode, and the resolver-specific settings are then written onto that same
 * object. Some settings are combined with the configured value through Or; others, such as the
 * scan path, archive options and Gradle scope lists, come only from the flags. The
 * per-package-manager parameter calls and the proxy call run only after their dictionaries have
 * been replaced with empty ones.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver;
using ScaResolver.Configuration;

namespace ScaResolver.CommandLineArgs.Extensions
{
	public static class SourceResolverCommandLineExtensions
	{
		/// <summary>
		/// The caller's execution mode is passed straight through to the common handling, so this
		/// method serves every mode that resolves sources.
		/// </summary>
		public static ScaResolverConfiguration HandleSourceResolverParsedFlags(this SourceResolverCommandLineFlags flags, IScaResolverConfiguration configuration, ExecutionMode executionMode)
		{
			var scaResolverConfiguration = flags.HandleCommonParsedFlags(configuration, executionMode);

			scaResolverConfiguration.ExcludePatterns = flags.ExcludePatterns.Or(configuration.ExcludePatterns);
			// Only the flag is used here, and a relative path is resolved against the current
			// working directory: "src" run from /home/build becomes /home/build/src.
			// Path.GetFullPath throws on a null or empty path.
			scaResolverConfiguration.ScanPath = Path.GetFullPath(flags.ScanPath);
			scaResolverConfiguration.PythonVersion = flags.PythonVersion.Or(configuration.PythonVersion);
			scaResolverConfiguration.IgnoreDevDependencies = flags.IgnoreDevDependencies.Or(configuration.IgnoreDevDependencies);
			// ToList gives the configuration a list of its own, separate from the flag's sequence.
			scaResolverConfiguration.ExtractArchives = flags.ExtractArchives.Trim().EmptyIfNull().ToList();
			scaResolverConfiguration.ExtractDepth = flags.ExtractDepth;
			// A fresh dictionary is assigned before the calls below, so any value earlier code
			// stored in this property is discarded.
			scaResolverConfiguration.AdditionalScanArguments = new Dictionary<DependencyType, string>();
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.BowerAdditionalParameters, DependencyType.BOWER);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.ComposerAdditionalParameters, DependencyType.COMPOSER);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.GradleAdditionalParameters, DependencyType.GRADLE);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.LernaAdditionalParameters, DependencyType.LERNA);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.MavenAdditionalParameters, DependencyType.MAVEN);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.NpmAdditionalParameters, DependencyType.NPM);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.NugetAdditionalParameters, DependencyType.NUGET);
			// The pip flag is paired with DependencyType.PYTHON; every other flag here uses the
			// type with the matching name.
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.PipAdditionalParameters, DependencyType.PYTHON);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.SbtAdditionalParameters, DependencyType.SBT);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.YarnAdditionalParameters, DependencyType.YARN);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.IvyAdditionalParameters, DependencyType.IVY);
			scaResolverConfiguration.AdditionalPackageManagerParameters(flags.CocoaPodsAdditionalParameters, DependencyType.COCOAPODS);
			scaResolverConfiguration.GradleDevDependenciesScopes = flags.GradleDevDependenciesScopes.Trim().EmptyIfNull().ToList();
			scaResolverConfiguration.GradlePluginDependenciesScopes = flags.GradlePluginDependenciesScopes.Trim().EmptyIfNull().ToList();
			scaResolverConfiguration.GradleIncludeScopes = flags.GradleIncludeScopes.Trim().EmptyIfNull().ToList();
			scaResolverConfiguration.GradleExcludedScopes = flags.GradleExcludedScopes.Trim().EmptyIfNull().ToList();
			scaResolverConfiguration.GradleModulesToIgnore = flags.GradleModulesToIgnore.Trim().EmptyIfNull().ToList();
			scaResolverConfiguration.GradleModulesToInclude = flags.GradleModulesToInclude.Trim().EmptyIfNull().ToList();
			// Reset in the same way before ProxiesParameters is called, so anything already stored
			// in this property is discarded.
			scaResolverConfiguration.Proxies = new Dictionary<ProxyType, Proxy>();
			scaResolverConfiguration.ProxiesParameters(flags.Proxies);

			return scaResolverConfiguration;
		}
	}
}
