/*
 * Declares a hidden "version" verb with no options, left out of help.
 */
using CommandLine;

namespace ScaResolver.CommandLineArgs
{
    [Verb("version", false, HelpText = "Display version information.", Hidden = true)]
    public sealed class VersionCommandLineFlags
    {
    }
}
