/*
 * Work the client does every minute while it runs: it writes the settings that changed, and counts
 * the minutes the user was active at the machine (the platform's tracker tells how long the user
 * has been idle). The count is logged when the client exits or Windows ends the session.
 */
using System;
using System.Threading;
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Core;

namespace Dratavo.Radium.Tracking
{
    /// <summary>What the platform tells of the user's activity.</summary>
    public interface ITracker
    {
        /// <summary>How long since the user last used the keyboard or mouse.</summary>
        TimeSpan IdleTime { get; }
    }

    /// <summary>The platform's part of the periodic tasks.</summary>
    public class PeriodicTasksImplementation
    {
        private ITracker _tracker;

        public void InitializeTracker(ITracker tracker) => _tracker = tracker;

        internal TimeSpan IdleTime => _tracker?.IdleTime ?? TimeSpan.Zero;
    }

    public class PeriodicTasks : BaseSingleton<PeriodicTasks>
    {
        private static readonly LogCategory Logger = new LogCategory("PeriodicTasks");
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

        private Timer _timer;
        private int _activeMinutes;
        private DateTime _started;

        public PeriodicTasksImplementation Implementation { get; } = new PeriodicTasksImplementation();

        public void StartTimer()
        {
            _started = DateTime.UtcNow;
            _timer = new Timer(_ => Tick(), null, Interval, Interval);
        }

        public void Exit()
        {
            _timer?.Dispose();
            LogActivity("Client exit");
        }

        public void EndSession()
        {
            CoreManager.SaveToDisk(true);
            LogActivity("Windows session ending");
        }

        private void Tick()
        {
            try
            {
                if (Implementation.IdleTime < Interval)
                {
                    Interlocked.Increment(ref _activeMinutes);
                }
                CoreManager.SaveToDisk(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void LogActivity(string reason)
        {
            Logger.Info(reason, new { ActiveMinutes = _activeMinutes, RunMinutes = (int)(DateTime.UtcNow - _started).TotalMinutes });
        }
    }
}
