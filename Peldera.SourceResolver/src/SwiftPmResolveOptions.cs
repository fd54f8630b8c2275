/*
 * Holds SwiftPM resolve options: the manifest path given at construction, with the dependency type
 * fixed to SWIFTPM.
 */
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class SwiftPmResolveOptions : ResolveOptions, ISwiftPmResolveOptions
    {
        public string ManifestFile { get; }

        public SwiftPmResolveOptions(string manifestFile) : base(DependencyType.SWIFTPM)
        {
            ManifestFile = manifestFile;
        }
    }
}
