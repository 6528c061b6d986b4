/*
 * Looks at the running processes every few seconds and tells each watcher of those that started
 * or stopped since the last look. A watcher added later hears of the processes already running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Overlay.Hooking;

namespace Dratavo.Radium.Overlay
{
    /// <summary>
    /// Keeps the processes seen at the last scan, keyed by id, and tells watchers how the next scan
    /// differs from it.
    /// </summary>
    public class ProcessManager : BaseSingleton<ProcessManager>
    {
        private static readonly LogCategory Log = new LogCategory("ProcessManager");
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

        private readonly object _lock = new object();
        private readonly List<ProcessWatcher> _watchers = new List<ProcessWatcher>();
        /// <summary>
        /// Not readonly: each scan replaces it with a fresh dictionary.
        /// </summary>
        private Dictionary<int, ProcessEx> _running = new Dictionary<int, ProcessEx>();
        private readonly Timer _timer;

        public ProcessManager()
        {
            // The first scan runs at once, then one every two seconds on a thread-pool thread; the
            // lock keeps scans from overlapping.
            _timer = new Timer(_ => Scan(), null, TimeSpan.Zero, Interval);
        }

        public void Add(ProcessWatcher watcher)
        {
            List<ProcessEx> running;
            lock (_lock)
            {
                _watchers.Add(watcher);
                // Watchers are called outside the lock; a scan after this sees these processes as
                // known, so it does not report them as started again.
                running = _running.Values.ToList();
            }
            foreach (var process in running)
                Tell(watcher, w => w.ProcessStarted(new ProcessEventArgs(process)));
        }

        public void Remove(ProcessWatcher watcher)
        {
            lock (_lock)
                _watchers.Remove(watcher);
        }

        /// <summary>Whether a program the client knows as a game (ProcessConfig) is running.</summary>
        public bool IsAnyGameRunning()
        {
            // Only the file name is compared, so a game is found whatever folder it runs from.
            lock (_lock)
                return _running.Values.Any(p => ProcessConfig.IsRuntime(Path.GetFileName(p.MainModuleFileName)));
        }

        private void Scan()
        {
            lock (_lock)
            {
                // A known id keeps its ProcessEx, so started and stopped get the same object: with
                // ids {4, 8} before and {8, 12} now, 12 is started, 4 stopped, and 8 unchanged.
                var now = Process.GetProcesses().ToDictionary(p => p.Id, p => _running.TryGetValue(p.Id, out var known) ? known : new ProcessEx(p));
                var started = now.Where(p => !_running.ContainsKey(p.Key)).Select(p => p.Value).ToList();
                var stopped = _running.Where(p => !now.ContainsKey(p.Key)).Select(p => p.Value).ToList();
                _running = now;
                foreach (var process in started)
                {
                    // Read while the process runs, so that its stop can be matched too.
                    _ = process.MainModuleFileName;
                    // Copied because a watcher may call Add or Remove from here, since the lock is
                    // re-entrant on this thread.
                    foreach (var watcher in _watchers.ToList())
                        Tell(watcher, w => w.ProcessStarted(new ProcessEventArgs(process)));
                }
                foreach (var process in stopped)
                    foreach (var watcher in _watchers.ToList())
                        Tell(watcher, w => w.ProcessStopped(new ProcessEventArgs(process)));
            }
        }

        private static void Tell(ProcessWatcher watcher, Action<ProcessWatcher> tell)
        {
            // A failing watcher is logged and the rest are still told; otherwise its exception
            // would end the scan and escape the timer callback.
            try
            {
                tell(watcher);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
