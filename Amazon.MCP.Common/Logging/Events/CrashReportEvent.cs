using System;
using System.Linq;
using Serilog.Events;
using Serilog.Parsing;

namespace Amazon.MCP.Common.Logging.Events
{
    /// <summary>The structured log event a crash is reported with.</summary>
    public static class CrashReportEvent
    {
        private static readonly MessageTemplate Template =
            new MessageTemplateParser().Parse("Crash report {CrashType} from {CrashSource}: {ExceptionType}");

        public static LogEvent Create(Constants.CrashTypes type, Exception e, string source = null)
        {
            return new LogEvent(DateTimeOffset.Now, LogEventLevel.Fatal, e, Template, new[]
            {
                new LogEventProperty("CrashType", new ScalarValue(type)),
                new LogEventProperty("CrashSource", new ScalarValue(source)),
                new LogEventProperty("ExceptionType", new ScalarValue(e?.GetType().FullName))
            });
        }
    }
}
