/*
 * Each level method forwards to Logger.Write with this category's name and a fixed level word, so
 * all categories share one lock, file and set of writers.
 */
using System;

namespace Dratavo.Logging
{
    /// <summary>A named source of log lines; data, when given, is written after the message.</summary>
    public class LogCategory
    {
        private readonly string _name;

        public LogCategory(string name)
        {
            _name = name;
        }

        public void Debug(string message, object data = null) => Write("DEBUG", message, data, null);

        public void Info(string message, object data = null) => Write("INFO", message, data, null);

        public void Warn(string message, object data = null) => Write("WARN", message, data, null);

        public void Warn(Exception ex, string message = null) => Write("WARN", message, null, ex);

        public void Error(string message, object data = null) => Write("ERROR", message, data, null);

        public void Error(Exception ex, string message = null, object data = null) => Write("ERROR", message, data, ex);

        public void Fatal(string message, object data = null) => Write("FATAL", message, data, null);

        public void Fatal(Exception ex, string message = null, object data = null) => Write("FATAL", message, data, ex);

        private void Write(string level, string message, object data, Exception ex)
        {
            // Data is added after a space through string interpolation, so it appears as its
            // ToString; with a null message and data 5, the text is " 5".
            Logger.Write(level, _name, data == null ? message : $"{message} {data}", ex);
        }
    }
}
