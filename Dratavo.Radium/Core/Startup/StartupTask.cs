/*
 * Base of each start-up check: subclasses supply Execute, and Run turns its result, or any
 * exception, into Passed and logs the outcome. CStartupManager calls Reset to make a task due
 * again.
 */
using System;
using Dratavo.Common;
using Dratavo.Logging;
using Dratavo.Radium.Enumerations;

namespace Dratavo.Radium.Core
{
    /// <summary>One check of the client's start-up; Passed once it has succeeded.</summary>
    public abstract class StartupTask : BaseClass
    {
        private static readonly LogCategory Logger = new LogCategory("StartupTask");

        private bool _passed;

        protected StartupTask(EStartupTask type)
        {
            Type = type;
        }

        public EStartupTask Type { get; }

        public bool Passed
        {
            get => _passed;
            private set => SetField(ref _passed, value, nameof(Passed));
        }

        internal void Reset() => Passed = false;

        /// <summary>Runs the check; a check that throws has failed.</summary>
        internal bool Run(int retryCount)
        {
            try
            {
                // A false result with no exception fails the task just as a throw does.
                Passed = Execute();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"{Type} failed");
                Passed = false;
            }
            Logger.Info("Startup task", new { Type, Passed, retryCount });
            // CStartupManager.Start stops at the first task that returns false here, so later
            // tasks wait for a retry.
            return Passed;
        }

        protected abstract bool Execute();
    }
}
