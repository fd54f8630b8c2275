using System;
using Microsoft.Extensions.Logging;

namespace Peldera.Logging.Abstractions.Interfaces
{
    /// <summary>
    /// A named logger with short level methods; extra data, when given, is written with the event
    /// as a structured property.
    /// </summary>
    public interface IExtendedLogger : ILogger
    {
        void Debug(string message, object extraData = null);

        /// <summary>
        /// An exception passed as extra data is written as the event's exception.
        /// </summary>
        void Info(string message, object extraData = null);

        void Warning(string message, object extraData = null);

        void Warning(string message, Exception exception, object extraData = null);

        void Error(string message, object extraData = null);

        void Error(string message, Exception exception, object extraData = null);
    }
}
