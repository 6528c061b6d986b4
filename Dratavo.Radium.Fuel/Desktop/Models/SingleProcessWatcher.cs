/*
 * Watches for one program, identified by its full executable path, and ignores every other process
 * that the base watcher reports. Each start or stop of the matching process sets IsRunning and
 * then calls the optional Started or Stopped callback. IsRunning is set before the callback, so
 * handlers already see the new value.
 */
using System;
using Dratavo.Common;
using Dratavo.Radium.Overlay.Hooking;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public class SingleProcessWatcher : ProcessWatcher
    {
        public Action<ProcessEventArgs> Started { get; set; }
        public Action<ProcessEventArgs> Stopped { get; set; }
        public bool IsRunning { get; private set; } = false;
        public string ProcessPath { get; private set; }

        public SingleProcessWatcher(string processPath)
        {
            ProcessPath = processPath;
        }

        public override void ProcessStarted(ProcessEventArgs process)
        {
            if (!isWatchedProcess(process.Process))
            {
                return;
            }

            IsRunning = true;
            Started?.Invoke(process);
        }

        public override void ProcessStopped(ProcessEventArgs process)
        {
            if (!isWatchedProcess(process.Process))
            {
                return;
            }

            IsRunning = false;
            Stopped?.Invoke(process);
        }

        /// <summary>
        /// Compares the whole main-module path without regard to case, so "C:\Game\a.exe" matches
        /// "c:\game\A.EXE", but a different folder or a relative path does not match.
        /// </summary>
        private bool isWatchedProcess(ProcessEx process)
        {
            return process.MainModuleFileName.Equals(ProcessPath, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
