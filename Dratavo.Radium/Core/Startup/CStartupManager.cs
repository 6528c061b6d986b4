/*
 * The checks the client passes before its window opens, in EStartupTask order: its files load, the
 * network is there, the game database is up, the plug-ins are loaded. Start runs, on a worker
 * thread, each task that has not passed yet, stops at the first that fails, and raises Started;
 * Passed tells whether all have passed. A start asked for while one runs is left to that one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dratavo.Common.Extensions;
using Dratavo.Logging;
using Dratavo.Radium.Enumerations;

namespace Dratavo.Radium.Core
{
    public static class CStartupManager
    {
        private static readonly LogCategory Logger = new LogCategory("CStartupManager");

        private static readonly List<StartupTask> Tasks = new List<StartupTask>
        {
            new FilesStartupTask(),
            new ConnectionStartupTask(),
            new DatabasesStartupTask(),
            new PluginsStartupTask()
        };

        private static int _isRunning;

        public static event EventHandler Started;

        public static bool IsInitialized { get; private set; }

        public static bool Passed => Tasks.All(t => t.Passed);

        public static StartupTask GetTask(EStartupTask type) => Tasks.Single(t => t.Type == type);

        /// <summary>Makes every task due to run.</summary>
        public static void Initialize()
        {
            foreach (var task in Tasks)
            {
                task.Reset();
            }
            IsInitialized = true;
        }

        /// <summary>retryCount tells which attempt this is; 0 for the first.</summary>
        public static void Start(int retryCount)
        {
            if (Interlocked.Exchange(ref _isRunning, 1) == 1)
            {
                Logger.Info("Already running.");
                return;
            }

            TaskEx.TryRun(() =>
            {
                try
                {
                    foreach (var task in Tasks.Where(t => !t.Passed))
                    {
                        if (!task.Run(retryCount))
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _isRunning, 0);
                }
                Logger.Info("Started", new { Passed, retryCount });
                Started?.Invoke(null, EventArgs.Empty);
            });
        }
    }
}
