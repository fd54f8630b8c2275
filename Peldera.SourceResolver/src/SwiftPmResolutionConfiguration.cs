
/*
 * Declares the Swift package manifest file name as the scan pattern and SWIFTPM as the dependency
 * type.
 */
namespace Peldera.SourceResolver
{
    public sealed class SwiftPmResolutionConfiguration : IDependencyResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Peldera.Common.SwiftPm.ManifestFileName);

        public DependencyType DependencyType => DependencyType.SWIFTPM;
    }
}
