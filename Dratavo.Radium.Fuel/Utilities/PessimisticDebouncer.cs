/*
 * Runs an action on a background task at most once at a time and keeps rejecting new calls for a
 * minimum interval after each run ends. A call that arrives while busy is dropped, not queued.
 */
using Dratavo.Common.Extensions;
using System;
using System.Threading;

namespace Dratavo.Radium.Fuel.Utilities
{
    public class PessimisticDebouncer
    {
        private const int True = 1;
        private const int False = 0;

        private readonly TimeSpan _minInterval;
        private int _isRunning = False;

        public PessimisticDebouncer(TimeSpan minInterval)
        {
            _minInterval = minInterval;
        }

        public void Debounce(Action action)
        {
            // Exchange sets the flag and returns its old value in one atomic step, so of two
            // racing callers only the one that saw False runs the action.
            var isRunning = (Interlocked.Exchange(ref _isRunning, True) == True);
            if (isRunning)
                return;

            Run(action);
        }

        private void Run(Action action)
        {
            // The flag is cleared by the TaskEx.Delay callback after the action finishes. For
            // example, with a 2-second interval, an action taking 1 second turns callers away for
            // about 3 seconds.
            TaskEx.TryRun(action).ContinueWith(t =>
            {
                try
                {
                    TaskEx.Delay(_minInterval, o => Interlocked.Exchange(ref _isRunning, False));
                }
                catch (Exception ex)
                {
                    Logging.Logger.Error(ex);
                }
            });
        }
    }
}
