using System;
using Dratavo.Common;

namespace Dratavo.Radium.Overlay.Hooking
{
    /// <summary>Told by the process manager of each process that starts or stops.</summary>
    public abstract class ProcessWatcher
    {
        public abstract void ProcessStarted(ProcessEventArgs process);

        public abstract void ProcessStopped(ProcessEventArgs process);
    }

    public class ProcessEventArgs : EventArgs
    {
        public ProcessEventArgs(ProcessEx process)
        {
            Process = process;
        }

        public ProcessEx Process { get; }
    }
}
