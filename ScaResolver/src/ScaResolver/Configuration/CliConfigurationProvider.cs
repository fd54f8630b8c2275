/*
 * Turns command-line arguments into a ScaResolverConfiguration. Option names are first normalized,
 * then CommandLineParser maps them to one of four verb flag types. Each scanning verb combines its
 * flags with settings that come from the caller or from an INI file read through Config.Net.
 * Version and help requests never return a configuration: they print text and end the process with
 * exit code 0. Any other parse error becomes an ArgumentException whose message is the generated
 * help text.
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
using ScaResolver.CommandLineArgs;
using ScaResolver.CommandLineArgs.Extensions;

namespace ScaResolver.Configuration
{
    public static class CliConfigurationProvider
    {
        private const string ConfigurationFile = "Configuration.ini";

        /// <summary>
        /// When configuration is non-null it is used as is, and no INI file is read for any verb.
        /// </summary>
        public static ScaResolverConfiguration GenerateExecutionOptions(string[] args, IScaResolverConfiguration? configuration = null)
        {
            ScaResolverConfiguration scaParsedOptions;

            ParserResult<object> parsedResult;
            try
            {
                parsedResult = GetParsedArgs(args);
                // This empty instance is returned only if no scanning verb handler runs. In
                // practice a handler supplies the value, because the version and help paths exit
                // the process and other parse errors throw.
                scaParsedOptions = new ScaResolverConfiguration();
                parsedResult
                    .WithParsed<OnlineCommandLineFlags>(flags => { scaParsedOptions = OnlineCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<OfflineCommandLineFlags>(flags => { scaParsedOptions = OfflineCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<UploadCommandLineFlags>(flags => { scaParsedOptions = UploadCommandLineFlagsHandler(configuration, flags); })
                    .WithParsed<VersionCommandLineFlags>(HandleVersion)
                    .WithNotParsed(errors => HandleHelpAndVersionOutput(errors, parsedResult));
                
                return scaParsedOptions;
            }
            catch (TargetInvocationException e)
            {
                // Exceptions raised through reflection arrive wrapped in
                // TargetInvocationException; rethrowing the inner exception gives callers its
                // original type.
                throw e.InnerException!;
            }
        }

        private static ScaResolverConfiguration OnlineCommandLineFlagsHandler(IScaResolverConfiguration? configuration, OnlineCommandLineFlags flags)
        {
            // Settings come from the injected configuration, else the file named by the verb's
            // config file option, else Configuration.ini beside the executable. The other two verb
            // handlers use the same order.
            var settings = configuration ?? LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());

            return flags.HandleParsedFlags(settings);
        }
        
        private static ScaResolverConfiguration OfflineCommandLineFlagsHandler(IScaResolverConfiguration? configuration, OfflineCommandLineFlags flags)
        {
            var settings = configuration ?? LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());

            return flags.HandleParsedFlags(settings);
        }
        
        private static ScaResolverConfiguration UploadCommandLineFlagsHandler(IScaResolverConfiguration? configuration, UploadCommandLineFlags flags)
        {
            var settings = configuration ?? LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());

            return flags.HandleParsedFlags(settings);
        }

        private static IScaResolverConfiguration LoadConfiguration(string path)
        {
            return new ConfigurationBuilder<IScaResolverConfiguration>()
                .UseIniFile(path)
                .Build();
        }

        private static string GetDefaultConfigurationPath()
        {
            // MainModule can be null, and GetDirectoryName then returns null. The empty-string
            // fallback leaves just "Configuration.ini", which resolves against the working
            // directory.
            return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, ConfigurationFile);
        }

        private static ParserResult<object> GetParsedArgs(string[] args)
        {
            // Only tokens starting with a dash are rewritten, and only the part before the first
            // '=', so values and verb names pass through unchanged. For example
            // "--scan_path=my_dir" becomes "--scan-path=my_dir", and "--x=a=b" keeps "a=b" as its
            // value.
            IEnumerable<string> modifiedArgs = args.Select((arg, i) =>
            {
                if (arg == "-h")
                {
                    return "--help";
                }
                
                if (arg.StartsWith("-"))
                {
                    var s = arg.Split('=', 2);
                    var argWithDash = s[0].Replace("_", "-");
                    var value = s.Length == 2 ? $"={s[1]}" : string.Empty;

                    return argWithDash + value;
                }

                return arg;
            });
            
            // Sadly we cannot use eCommandLine IEnumerable<Type> parsing because of per-verb parsing
            return new Parser(settings =>
                {
                    settings.AutoHelp = true;
                    settings.AutoVersion = false; // We are adding producing a custom version output
                }).
                ParseArguments<OnlineCommandLineFlags, OfflineCommandLineFlags, UploadCommandLineFlags, VersionCommandLineFlags>(modifiedArgs);
        }

        private static void HandleHelpAndVersionOutput(IEnumerable<Error> errors, ParserResult<object> parserResult)
        {
            var errorList = errors.ToList();
            if (errorList.IsVersion())
            {
                HandleVersion(); // Exits with 0, able to show version without the rest of the required parameters
                return;
            }
            var scaResolverVersion = GetScaResolverVersion();

            // "help <verb>" shows the options of that verb; a help request without a verb lists
            // the verbs.
            var helpVerb = errorList.OfType<HelpVerbRequestedError>().FirstOrDefault();
            // A matched "help <verb>" is parsed again as "<verb> --help", so AutoBuild lists that
            // verb's options instead of the verb index.
            if (helpVerb is {Matched: true})
            {
                parserResult = GetParsedArgs(new[] {helpVerb.Verb, "--help"});
            }
            
            // The verb index is built only for an unmatched help verb request.
            // DefaultParsingErrorsHandler adds the parser's error messages to the text.
            var helpText = HelpText.AutoBuild(parserResult, ht =>
            {
                ht.Copyright = string.Empty;
                ht.Heading = "DormeVia Resolver tool." + Environment.NewLine + "Version: " + scaResolverVersion + Environment.NewLine +
                             "Looking for configuration file '" + ConfigurationFile + "'";
                ht.AdditionalNewLineAfterOption = false;
                ht.AddDashesToOption = true; // Ensuring compatibility with previous scaResolver versions
                return HelpText.DefaultParsingErrorsHandler(parserResult, ht);
            }, e => e, verbsIndex: helpVerb is {Matched: false});

            // Only real parse errors are thrown, carrying the full help text. Help requests fall
            // through to printing and exit code 0.
            if (!errorList.IsHelp() && !errorList.IsVersion())
            {
                throw new ArgumentException(helpText); // This type of errors is being excepted by the main
            }

            Console.Write((string) helpText);
            Environment.Exit(0);
        }
        
        /// <summary>
        /// This also serves as the WithParsed callback for the version verb; the flags argument is
        /// not read. It prints the product version, taken from the executing assembly's file
        /// version info, and exits with 0.
        /// </summary>
        private static void HandleVersion(VersionCommandLineFlags? flags = default)
        {
            var scaResolverVersion = GetScaResolverVersion();
            Console.Write("DormeVia Resolver " + scaResolverVersion + Environment.NewLine);
            Environment.Exit(0);
        }

        internal static string GetScaResolverVersion()
        {
            var fvi = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return fvi.ProductVersion;
        }
    }
}
