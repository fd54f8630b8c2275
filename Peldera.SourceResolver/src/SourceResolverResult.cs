using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Full output of one scan: metadata, dependency trees, analysed files and container results.
    /// </summary>
    public sealed class SourceResolverResult
    {

        /// <summary>
        /// Gets the metadata of the scan.
        /// </summary>
        public ScanMetadata ScanMetadata { get; set; }

        /// <summary>
        /// Gets a collection of the dependency trees of the analysis results.
        /// </summary>
        public IReadOnlyCollection<DependencyResolutionResult> DependencyResolutionResults { get; set; }

        /// <summary>
        /// Gets a collection of the analyzed projects and its properties.
        /// </summary>
        public IReadOnlyCollection<FileMetadata> AnalyzedFiles { get; set; } = new List<FileMetadata>();

        /// <summary>
        /// Gets a collection of the docker resolution results.
        /// </summary>
        public IReadOnlyCollection<ContainerResolutionResult> ContainerResolutionResults { get; set; } = new List<ContainerResolutionResult>();
    }
}
