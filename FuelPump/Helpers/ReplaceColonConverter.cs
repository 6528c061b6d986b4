/*
 * Writes the rendered message with every colon replaced by a semicolon; for example, "retry: 3"
 * becomes "retry; 3".
 */
using log4net.Core;
using log4net.Layout.Pattern;
using System;
using System.IO;

namespace FuelPump.Helpers
{
    /// <summary>
    /// Log formatter that writes the rendered message with colons replaced by semicolons.
    /// </summary>
    class ReplaceColonConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            var message = loggingEvent.RenderedMessage;
            writer.Write(message.Replace(':' ,';'));
        }
    }
}
