using log4net.Core;
using log4net.Layout.Pattern;
using System;
using System.IO;
namespace FuelPump.Helpers
{
    /// <summary>
    /// Log formatter that converts from the long form, such as INFO, to the short form, such as I.
    /// </summary>
    class ShortLogLevelConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            writer.Write(loggingEvent.Level.DisplayName.Substring(0, 1));
        }
    }
}
