/*
 * Defines the "offline" verb, which is not the default; it adds one option,
 * -r/--resolver-result-path, to the shared resolver flags.
 */
using CommandLine;
using Peldera.SourceResolver;
using Serilog.Events;
using System.Collections.Generic;

namespace ScaResolver.CommandLineArgs
{
    [Verb("offline", isDefault: false, HelpText = "Resolves the dependencies locally without using the cloud.")]
    public sealed class OfflineCommandLineFlags : SourceResolverCommandLineFlags
    {
        [Option('r', "resolver-result-path", HelpText = "Path to directory/file to save ScaResolver results")]
        public string ResolverResultPath { get; set; }
    }
}
