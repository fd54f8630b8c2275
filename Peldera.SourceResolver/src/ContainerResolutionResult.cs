/*
 * Carries the container images found by a resolution, together with a Dockerfile path.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Peldera.SourceResolver
{
    public sealed class ContainerResolutionResult
    {
        [JsonConstructor]
        public ContainerResolutionResult(IEnumerable<ResolvedContainerImage> images = null)
        {
            // A null argument keeps the empty list from the property initializer; otherwise the
            // input is copied into a new list.
            this.Images = images?.ToList() ?? this.Images;
        }

        public List<ResolvedContainerImage> Images { get; set; } = new List<ResolvedContainerImage>();

        public string DockerFilePath { get; set; }
    }
}
