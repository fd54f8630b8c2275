/*
 * Immutable options for resolving an npm manifest: whether to install dependencies, whether the
 * project uses Lerna and hoisting, and an optional configuration file path, tagged NPM through the
 * base constructor.
 */
using Peldera.SourceResolver.Model.Internal;

namespace Peldera.SourceResolver
{
    public sealed class NpmResolveOptions : ResolveOptions
    {
        public bool InstallDependencies { get; }

        public bool UseLerna { get; }

        public bool LernaHoist { get; }

        public string ConfigFileFullPath { get; }

        public NpmResolveOptions(bool installDependencies, bool useLerna, bool lernaHoist, string configFileFullPath = null)
            : base(DependencyType.NPM)
        {
            InstallDependencies = installDependencies;
            UseLerna = useLerna;
            LernaHoist = lernaHoist;
            ConfigFileFullPath = configFileFullPath;
        }
    }
}
