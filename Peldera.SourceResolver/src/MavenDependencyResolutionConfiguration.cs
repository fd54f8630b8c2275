/*
 * Declares Maven as the dependency type for files matching the Maven manifest file name.
 */
using Peldera.Common;

namespace Peldera.SourceResolver
{
    public sealed class MavenDependencyResolutionConfiguration : IDependencyResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Maven.ManifestFileName);
        public DependencyType DependencyType => DependencyType.MAVEN;
    }
}
