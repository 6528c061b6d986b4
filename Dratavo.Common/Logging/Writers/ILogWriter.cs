using System;

namespace Dratavo.Logging.Writers
{
    /// <summary>Given each log line as it is written.</summary>
    public interface ILogWriter
    {
        void Write(string level, string category, string message, Exception ex);
    }
}
