/*
 * Renders each Serilog event as text: the line template prints time, level, source context and
 * message, then every other property is appended as one JSON object, and the exception follows on
 * its own lines. Both formatters are built once and reused for every event.
 */
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Formatting.Json;

namespace Peldera.Logging.Logger
{
    /// <summary>
    /// One readable line per event: time, level, logger name, message, then the event's other
    /// properties (extra data, context) as one JSON object, and the exception on the next lines.
    /// </summary>
    internal sealed class PrettyTextFormatter : ITextFormatter
    {
        private const string LineTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}";

        private readonly MessageTemplateTextFormatter _lineFormatter = new MessageTemplateTextFormatter(LineTemplate);
        private readonly JsonValueFormatter _valueFormatter = new JsonValueFormatter(typeTagName: null);

        public void Format(LogEvent logEvent, TextWriter output)
        {
            _lineFormatter.Format(logEvent, output);

            var first = true;
            foreach (var property in logEvent.Properties)
            {
                // SourceContext is skipped because the line template already prints it.
                if (property.Key == Constants.SourceContextPropertyName)
                {
                    continue;
                }

                // The first written property opens the object and later ones are comma-separated,
                // e.g. ExtraData alone gives {"ExtraData": ...}.
                output.Write(first ? " {" : ", ");
                JsonValueFormatter.WriteQuotedJsonString(property.Key, output);
                output.Write(": ");
                _valueFormatter.Format(property.Value, output);
                first = false;
            }

            // The object is closed only if something was written, so an event carrying only
            // SourceContext ends right after its message.
            if (!first)
            {
                output.Write('}');
            }

            output.WriteLine();

            if (logEvent.Exception != null)
            {
                output.WriteLine(logEvent.Exception.ToString());
            }
        }
    }
}
