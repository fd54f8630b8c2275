/*
 * Immutable holder of the three manifest paths a Carthage resolution uses; the base constructor
 * tags every instance with the CARTHAGE dependency type.
 */
using Peldera.SourceResolver.DependencyManagerServices.Carthage;
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver.Carthage
{
    public class CarthageResolveOptions : ResolveOptions, ICarthageResolveOptions
    {
        public string ManifestFile { get; }
        public string PrivateManifestFile { get; }
        public string ResolvedManifestFile { get; }

        /// <summary>
        /// Values are stored exactly as given, and the analyzer passes an empty string for any
        /// companion file it did not find.
        /// </summary>
        public CarthageResolveOptions(string manifestFile, string privateManifestFile, string resolvedManifestFile) : base(DependencyType.CARTHAGE)
        {
            this.ManifestFile = manifestFile;
            this.PrivateManifestFile = privateManifestFile;
            this.ResolvedManifestFile = resolvedManifestFile;
        }
    }
}
