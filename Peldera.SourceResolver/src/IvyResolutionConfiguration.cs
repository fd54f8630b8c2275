/*
 * Declares Ivy as the dependency type for files matching the Ivy manifest and build file names.
 */
using Peldera.Common;

namespace Peldera.SourceResolver
{
    public sealed class IvyResolutionConfiguration : IDependencyResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern($"{Ivy.ManifestFileName}, {Ivy.BuildFileName}");
        public DependencyType DependencyType => DependencyType.IVY;
    }
}
