using System;

namespace Dratavo.Logging
{
    /// <summary>A named source of log lines.</summary>
    public class LogCategory
    {
        private readonly string _name;

        public LogCategory(string name)
        {
            _name = name;
        }

        public void Debug(string message) => Logger.Write("DEBUG", _name, message, null);

        public void Info(string message) => Logger.Write("INFO", _name, message, null);

        public void Warn(string message) => Logger.Write("WARN", _name, message, null);

        public void Warn(Exception ex, string message = null) => Logger.Write("WARN", _name, message, ex);

        public void Error(string message) => Logger.Write("ERROR", _name, message, null);

        public void Error(Exception ex, string message = null) => Logger.Write("ERROR", _name, message, ex);

        public void Fatal(string message) => Logger.Write("FATAL", _name, message, null);

        public void Fatal(Exception ex, string message = null) => Logger.Write("FATAL", _name, message, ex);
    }
}
