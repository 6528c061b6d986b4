using System;
using System.Collections.Generic;

namespace Dratavo.Radium.Overlay
{
    /// <summary>The executables that are games: the processes the client treats as game runtimes.</summary>
    public static class ProcessConfig
    {
        private static readonly Dictionary<string, bool> Runtimes = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Records exeName as a game, and whether the overlay may hook it.</summary>
        public static void AddRuntime(string exeName, bool allowOverlay)
        {
            lock (Runtimes)
                Runtimes[exeName] = allowOverlay;
        }

        public static bool IsRuntime(string exeName)
        {
            lock (Runtimes)
                return Runtimes.ContainsKey(exeName);
        }
    }
}
