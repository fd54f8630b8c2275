/*
 * Holds the resolve settings of one scan: options keyed by relative manifest path and a list of
 * files to ignore, both created empty and filled through the returned collections.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver
{
    public sealed class DependencyResolutionConfiguration
    {
        public Dictionary<string, ResolvingConfiguration> FileResolveConfigurations { get; }

        public List<string> IgnoreFiles { get; }

        public DependencyResolutionConfiguration()
        {
            FileResolveConfigurations = new Dictionary<string, ResolvingConfiguration>();
            IgnoreFiles = new List<string>();
        }
    }
}
