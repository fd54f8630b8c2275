/*
 * Maps a registry manifest's fsLayers array to LayerDto entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker.Dtos
{
    internal sealed class ManifestDto
    {
        [JsonProperty("fsLayers")]
        public IEnumerable<LayerDto> Layers { get; set; }
    }
}
