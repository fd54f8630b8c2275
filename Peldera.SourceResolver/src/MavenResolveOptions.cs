/*
 * Holds the absolute manifest path and the optional configuration file path for one Maven
 * resolution, registered under the MAVEN dependency type through the base options.
 */
using Peldera.Infra;
using Peldera.SourceResolver.DependencyManagerServices.Maven;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
	public sealed class MavenResolveOptions : ResolveOptions, IMavenResolveOptions
	{
		public string ManifestFile { get; }
		public string ConfigFileFullPath { get; }

		public MavenResolveOptions(string manifestFile, string configFullPath = null)
			: base(DependencyType.MAVEN)
		{
			ManifestFile = manifestFile;
			ConfigFileFullPath = configFullPath;
		}
	}
}
