/*
 * Declares CocoaPods support; the scan pattern is a single string holding the manifest and lock
 * file names, separated by a comma and space.
 */
using Peldera.Common;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class CocoaPodsResolutionConfiguration : IDependencyResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern($"{CocoaPods.ManifestFileName}, {CocoaPods.LockFileName}");

        public DependencyType DependencyType => DependencyType.COCOAPODS;
    }
}
