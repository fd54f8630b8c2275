using System;
using System.Collections.Generic;
using System.Linq;
using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Peldera.Logging
{
    /// <summary>
    /// Pushes name/value pairs onto Serilog's log context as properties.
    /// </summary>
    internal static class LogContextProperties
    {
        /// <summary>
        /// The key under which Microsoft.Extensions.Logging passes the raw message format.
        /// </summary>
        public const string OriginalFormatKey = "{OriginalFormat}";

        public static IDisposable Push(IEnumerable<KeyValuePair<string, object>> properties)
        {
            var enrichers = properties
                .Where(pair => !string.IsNullOrEmpty(pair.Key) && pair.Key != OriginalFormatKey)
                .Select(pair => (ILogEventEnricher)CreateEnricher(pair.Key, pair.Value))
                .ToArray();

            return LogContext.Push(enrichers);
        }

        public static IDisposable Push(string name, object value)
        {
            return LogContext.Push(CreateEnricher(name, value));
        }

        /// <summary>
        /// A leading '@' asks for the value to be destructured, a leading '$' for it to be
        /// stringified; other values are destructured unless they are plain scalars.
        /// </summary>
        public static PropertyEnricher CreateEnricher(string name, object value)
        {
            if (name.Length > 1 && (name[0] == '@' || name[0] == '$'))
            {
                return name[0] == '@'
                    ? new PropertyEnricher(name.Substring(1), value, destructureObjects: true)
                    : new PropertyEnricher(name.Substring(1), value?.ToString());
            }

            return new PropertyEnricher(name, value, destructureObjects: true);
        }
    }
}
