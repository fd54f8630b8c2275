using Peldera.Common;
using Peldera.SourceResolver.Model.Internal;
using DependencyType = Peldera.SourceResolver.Model.External.DependencyType;

namespace Peldera.SourceResolver
{
    public sealed class CarthageResolutionConfiguration : IDependencyResolutionConfiguration
    {
        /// <summary>
        /// A null manifest name becomes an empty pattern.
        /// </summary>
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(Carthage.ManifestFileName ?? "");

        public DependencyType DependencyType => DependencyType.Carthage;
    }
}
