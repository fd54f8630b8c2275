/*
 * Maps the "installed" array like the list result, but defaults to an empty list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver
{
    public class ComposerTreeResult
    {
        [JsonProperty("installed")]
        public List<ComposerDependency> Dependencies { get; set; } = new List<ComposerDependency>();
    }
}
