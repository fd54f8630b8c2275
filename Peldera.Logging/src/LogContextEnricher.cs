using System;
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging
{
    /// <summary>
    /// Enriches the events of the current asynchronous flow through Serilog's log context; the
    /// loggers of <see cref="Logger.ExtendedLoggerFactory"/> read that context.
    /// </summary>
    public class LogContextEnricher : IExtendedLoggerEnricher
    {
        public IDisposable Enrich(IDictionary<string, object> properties)
        {
            Ensure.NotNull(nameof(properties), properties);

            return LogContextProperties.Push(properties);
        }
    }
}
