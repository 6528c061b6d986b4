using System;

namespace Dratavo.Radium.Overlay.Hooking
{
    /// <summary>Hands each process that starts or stops to an action, from Start until Stop.</summary>
    public class ActionProcessWatcher : ProcessWatcher
    {
        private readonly Action<ProcessEventArgs> _found;
        private readonly Action<ProcessEventArgs> _exited;

        public ActionProcessWatcher(Action<ProcessEventArgs> found, Action<ProcessEventArgs> exited)
        {
            _found = found;
            _exited = exited;
        }

        /// <summary>Also hands over the processes already running.</summary>
        public void Start() => ProcessManager.Instance.Add(this);

        public void Stop() => ProcessManager.Instance.Remove(this);

        public override void ProcessStarted(ProcessEventArgs process) => _found(process);

        public override void ProcessStopped(ProcessEventArgs process) => _exited(process);
    }
}
