/*
 * Every LogCategory ends up in Write, which under one lock passes the line to each added
 * ILogWriter and then appends a timestamped line, plus any exception, to the file Init opened.
 * Init can be called again to switch files, and the old writer is disposed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dratavo.Logging.Writers;

namespace Dratavo.Logging
{
    /// <summary>
    /// The process-wide log file that every LogCategory writes to once Init has named it.
    /// Lines written before Init are dropped.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static StreamWriter _writer;
        private static readonly List<ILogWriter> _writers = new List<ILogWriter>();

        public static void Init(LoggerConfig config)
        {
            lock (Sync)
            {
                Directory.CreateDirectory(config.Directory);
                _writer?.Dispose();
                // Appends to the file named after the log, e.g. Directory C:\Logs and Name app
                // give C:\Logs\app.log; ReadWrite and Delete sharing let other programs read or
                // remove it while it is open.
                var stream = new FileStream(Path.Combine(config.Directory, config.Name + ".log"),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                _writer = new StreamWriter(stream) { AutoFlush = true };
            }
        }

        public static void Flush()
        {
            lock (Sync)
                _writer?.Flush();
        }

        /// <summary>Also hands every line to writer, from now on.</summary>
        public static void AddLogWriter(ILogWriter writer)
        {
            lock (Sync)
                _writers.Add(writer);
        }

        private static readonly LogCategory General = new LogCategory("");

        public static void Debug(string message, object data = null) => General.Debug(message, data);

        public static void Info(string message, object data = null) => General.Info(message, data);

        public static void Warn(string message, object data = null) => General.Warn(message, data);

        public static void Warn(Exception ex, string message = null) => General.Warn(ex, message);

        public static void Error(string message, object data = null) => General.Error(message, data);

        public static void Error(Exception ex, string message = null, object data = null) => General.Error(ex, message, data);

        public static void Fatal(Exception ex, string message = null, object data = null) => General.Fatal(ex, message, data);

        internal static void Write(string level, string category, string message, Exception ex)
        {
            lock (Sync)
            {
                // Added writers get every line, even before Init, and before the file write; a
                // writer that throws stops the writers after it and the file write for that line.
                foreach (var writer in _writers)
                    writer.Write(level, category, message, ex);
                if (_writer == null)
                    return;
                // Uses local time with milliseconds; an exception goes on the following lines
                // through its ToString.
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {category}: {message}");
                if (ex != null)
                    _writer.WriteLine(ex);
            }
        }
    }
}
