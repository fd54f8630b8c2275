using System;
using System.Collections.Generic;
using System.Linq;
using ScaResolver.Configuration;

namespace ScaResolver.CommandLineArgs.Extensions
{
    /// <summary>
    /// Extensions class for the <see cref="CommandLineArgs"/> flags
    /// </summary>
    public static class CommonExtensions
    {
        /// <summary>
        /// Extension method to trim a string input, used for splitted values input
        /// </summary>
        public static IEnumerable<string> Trim(this IEnumerable<string> value) =>
            value?
                .Select(x => x.Trim());
        
        /// <summary>
        /// Extension method to get the first parameter as long as it is not null or the default value
        /// </summary>
        public static T Or<T>(this T value, T replacement, T defaultValue = default) =>
            value == null ? replacement :
            value.Equals(defaultValue) ? replacement : value;
        
        /// <summary>
        /// Extension method to raise an exception if a parameter is null
        /// </summary>
        public static string ThrowIfNull(this string argument, string argumentName) =>
            argument ?? throw new ArgumentException($@"""{argumentName}"" is not configured (-h for help)");

        /// <summary>
        /// Builds the configuration from the options that every verb takes; a flag value wins over
        /// the configuration value.
        /// </summary>
        public static ScaResolverConfiguration HandleCommonParsedFlags(this CommonCommandLineFlags flags, IScaResolverConfiguration configuration, ExecutionMode executionMode) =>
            new ScaResolverConfiguration
            {
                Mode = executionMode,
                Quiet = flags.IsQuiet,
                LogLevel = flags.LogLevel.Or(configuration.LogLevel, Serilog.Events.LogEventLevel.Verbose),
                ProjectName = flags.ProjectName.Or(configuration.ProjectName).ThrowIfNull("ProjectName"),
                LogsDirectory = configuration.LogsDirectory.ThrowIfNull("LogsDirectory"),
                BypassExitCode = configuration.BypassExitCode
            };
    }
}
