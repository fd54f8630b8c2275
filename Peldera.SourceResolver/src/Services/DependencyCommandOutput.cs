/*
 * Mutable result of one dependency command run for a manifest: output, error text, exit code and
 * the path of a produced file. TMarker gives each service a distinct type.
 */
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver.Services
{
    public sealed class DependencyCommandOutput<TMarker> : IManifestFileResolveParams
    {
        public string Output { get; set; }
        
        public string Error { get; set; }
        
        public int ExitCode { get; set; }
        
        public string OutputFilePath { get; set; }
        
        public string ManifestFileRelativePath { get; set; }
        
    }
}
