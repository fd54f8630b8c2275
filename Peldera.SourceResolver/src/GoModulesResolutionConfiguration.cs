/*
 * Declares the Go modules type, whose file pattern is built from the manifest file name alone,
 * anew on each read.
 */
namespace Peldera.SourceResolver
{
    public sealed class GoModulesResolutionConfiguration : IDependencyResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Common.GoModules.ManifestFileName);
        public DependencyType DependencyType => DependencyType.GOMODULES;
    }
}
