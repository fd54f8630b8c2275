/*
 * Maps the top-level "installed" array of Composer's JSON output; a missing key leaves the list
 * null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// https://getcomposer.org/doc/01-basic-usage.md#the-require-key
    /// </summary>
    public class ComposerListResult
    {
        [JsonProperty("installed")]
        public List<ComposerDependency> Dependencies { get; set; }
    }
}
