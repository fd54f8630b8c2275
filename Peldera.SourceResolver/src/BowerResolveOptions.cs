/*
 * Carries the Bower configuration file path for one manifest, storing an empty string when none is
 * given.
 */
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class BowerResolveOptions : ResolveOptions
    {
        public string ConfigFilePath { get; }

        public BowerResolveOptions(string configFilePath = null) : base(DependencyType.BOWER)
        {
            ConfigFilePath = configFilePath ?? "";
        }
    }
}
