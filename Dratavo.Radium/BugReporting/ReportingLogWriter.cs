/*
 * Keeps the newest log lines in one static queue shared by every writer instance. Writes append a
 * line and trim the queue, and readers take a copy, all under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratavo.Logging.Writers
{
    /// <summary>Keeps the latest log lines, which bug reports carry.</summary>
    public class ReportingLogWriter : ILogWriter
    {
        private const int MaxLines = 500;
        private static readonly Queue<string> Lines = new Queue<string>();

        public static IList<string> RecentLines
        {
            get
            {
                // Returns a snapshot, so callers can enumerate it while other threads keep
                // writing.
                lock (Lines)
                    return Lines.ToList();
            }
        }

        public void Write(string level, string category, string message, Exception ex)
        {
            lock (Lines)
            {
                Lines.Enqueue($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {category}: {message}" + (ex == null ? "" : Environment.NewLine + ex));
                while (Lines.Count > MaxLines)
                    Lines.Dequeue();
            }
        }
    }
}
