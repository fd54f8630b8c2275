/*
 * Models one Composer package as read by Newtonsoft.Json, with the packages it needs nested under
 * the "requires" key, so the JSON maps onto a tree; that list is empty when the key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver
{
    public sealed class ComposerDependency
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Collection of dependency's dependencies.
        /// https://getcomposer.org/doc/01-basic-usage.md#the-require-key
        /// </summary>
        [JsonProperty("requires")]
        public List<ComposerDependency> Dependencies { get; set; } = new List<ComposerDependency>();
    }
}
