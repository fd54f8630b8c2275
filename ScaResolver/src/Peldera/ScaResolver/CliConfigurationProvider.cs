/*
 * Turns command-line arguments into a ScaResolverConfiguration for one run. The arguments are
 * normalized first and then parsed as one of four verbs. The online, offline and upload verbs each
 * get a settings source, either the one passed in or an INI file, and hand it with their flags to
 * the matching extension's HandleParsedFlags. The version verb prints the version and ends the
 * process. A failed parse prints help and exits with code 0 when help was asked for, and otherwise
 * throws ArgumentException carrying the help and error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLine;
using CommandLine.Text;
using Config.Net;
using Peldera.ScaResolver.CommandLineArgs;
using Peldera.ScaResolver.CommandLineArgs.Extensions;

namespace Peldera.ScaResolver
{
    public static class CliConfigurationProvider
    {
        private const string ConfigurationFile = "Configuration.ini";

        public static ScaResolverConfiguration GenerateExecutionOptions(string[] args, IScaResolverConfiguration configuration = null)
        {
            try
            {
                var parsedResult = GetParsedArgs(args);

                var executionOptions = new ScaResolverConfiguration();
                // Only the branch for the parsed verb runs and replaces the default object; the
                // version and help paths call Environment.Exit, so in those cases this method
                // never returns.
                parsedResult
                    .WithParsed<OnlineCommandLineFlags>(flags => { executionOptions = OnlineCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<OfflineCommandLineFlags>(flags => { executionOptions = OfflineCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<UploadCommandLineFlags>(flags => { executionOptions = UploadCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<VersionCommandLineFlags>(HandleVersion)
                    .WithNotParsed(errors =>
                    {
                        HandleHelpAndVersionOutput(errors, parsedResult);
                    });

                return executionOptions;
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the exception wrapped by a reflective call, so callers see its original
                // type rather than TargetInvocationException.
                throw e.InnerException;
            }
        }
        
        private static ScaResolverConfiguration OnlineCommandLineFlagsHandler(IScaResolverConfiguration configuration, OnlineCommandLineFlags flags)
        {
            // An injected configuration takes precedence; otherwise the INI file named by the flag
            // is read, or the default file next to the executable.
            var config = configuration ?? LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());
            var executionOptions = OnlineCommandLineExtensions.HandleParsedFlags(flags, config);
            return executionOptions;
        }
        
        private static ScaResolverConfiguration OfflineCommandLineFlagsHandler(IScaResolverConfiguration configuration, OfflineCommandLineFlags flags)
        {
            // Same precedence as the online handler.
            var config = configuration ?? LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());
            var executionOptions = OfflineCommandLineExtensions.HandleParsedFlags(flags, config);
            return executionOptions;
        }
        
        private static ScaResolverConfiguration UploadCommandLineFlagsHandler(IScaResolverConfiguration configuration, UploadCommandLineFlags flags)
        {
            var config = configuration ?? LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());
            var executionOptions = UploadCommandLineExtensions.HandleParsedFlags(flags, config);
            return executionOptions;
        }

        private static IScaResolverConfiguration LoadConfiguration(string path)
        {
            return new ConfigurationBuilder<IScaResolverConfiguration>()
                .UseIniFile(path, false)
                .Build();
        }

        /// <summary>
        /// If the main module is unavailable, the directory is null and the result is the bare name
        /// "Configuration.ini", resolved against the current working directory.
        /// </summary>
        private static string GetDefaultConfigurationPath() => Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, ConfigurationFile);

        private static ParserResult<object> GetParsedArgs(string[] args)
        {
            // Example: "--scan_path=my_dir" becomes "--scan-path=my_dir": underscores are replaced
            // only before the first '=', and arguments not starting with '-' pass through
            // unchanged, so both spellings of an option name are accepted.
            var options = args.Select((arg, i) =>
                {
                    if (arg == "-h") return "--help";
                    if (arg.StartsWith("-"))
                    {
                        var parts = arg.Split("=", 2);
                        var param = parts[0].Replace("_", "-");
                        var equalsSign = parts.Length == 2 ? "=" + parts[1] : string.Empty;
                        return param + equalsSign;
                    }

                    return arg;
                }
            );

            var parser = new Parser(settings =>
            {
                settings.AutoHelp = true;
                // The built-in --version option is off; version output comes from the version verb
                // instead.
                settings.AutoVersion = false;
            });
            return parser.ParseArguments<OnlineCommandLineFlags, OfflineCommandLineFlags, UploadCommandLineFlags, VersionCommandLineFlags>(options);
        }

        private static void HandleHelpAndVersionOutput(IEnumerable<Error> errors, ParserResult<object> parserResult)
        {
            var errorList = errors.ToList();
            // A version request found among the errors prints only the version line and exits,
            // skipping the help text.
            if (errorList.IsVersion())
            {
                HandleVersion();
                return;
            }

            var scaResolverVersion = GetScaResolverVersion();
            var helpText = HelpText.AutoBuild(parserResult, ht =>
                {
                    ht.Copyright = string.Empty;
                    ht.Heading = $"DormeVia Resolver tool.{Environment.NewLine}Version: {scaResolverVersion}{Environment.NewLine}Looking for configuration file 'Configuration.ini'";
                    ht.AdditionalNewLineAfterOption = false;
                    ht.AddDashesToOption = true;
                    return HelpText.DefaultParsingErrorsHandler(parserResult, ht);
                }

                , e => e, true, 80);

            if (errorList.IsHelp() || errorList.IsVersion())
            {
                Console.Write(helpText);
                Environment.Exit(0);
            }
            else
            {
                // Any other parse failure surfaces as an exception whose message is the full help
                // and error text.
                throw new ArgumentException(helpText);
            }
        }

        /// <summary>
        /// The optional parameter lets this method serve both as the version verb's callback and as
        /// a direct call.
        /// </summary>
        private static void HandleVersion(VersionCommandLineFlags flags = null)
        {
            var scaResolverVersion = GetScaResolverVersion();
            Console.Write($"DormeVia Resolver {scaResolverVersion}{Environment.NewLine}");
            Environment.Exit(0);
        }

        internal static string GetScaResolverVersion()
        {
            // Reads the product version stored in the executing assembly's file, not the assembly
            // version.
            var location = Assembly.GetExecutingAssembly().Location;
            var scaResolverVersion = FileVersionInfo.GetVersionInfo(location).ProductVersion;
            return scaResolverVersion;
        }

    }

}
