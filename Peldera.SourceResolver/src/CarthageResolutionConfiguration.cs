/*
 * Declares Carthage support through its manifest file name and dependency type only, with a null
 * manifest name turned into an empty pattern.
 */
using Peldera.Common;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class CarthageResolutionConfiguration : IDependencyResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Common.Carthage.ManifestFileName ?? "");

        public DependencyType DependencyType => DependencyType.CARTHAGE;
    }
}
