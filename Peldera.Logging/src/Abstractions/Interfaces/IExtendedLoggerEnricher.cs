using System;
using System.Collections.Generic;

namespace Peldera.Logging.Abstractions.Interfaces
{
    /// <summary>
    /// Adds properties to every event logged in the current asynchronous flow until the returned
    /// handle is disposed.
    /// </summary>
    public interface IExtendedLoggerEnricher
    {
        IDisposable Enrich(IDictionary<string, object> properties);
    }
}
