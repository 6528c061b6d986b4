/*
 * Names the running programs known to conflict with the client. Each is known by its process name
 * and by what it can break (ECompatibilityLevel); a program that is incompatible outright is named
 * at every level. Unless asked for Always, a program is named once per run of the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Dratavo.Radium.Enumerations;

namespace Dratavo.Radium.Utilities
{
    public static class RunningProcessHelper
    {
        private static readonly List<Tuple<string, string, ECompatibilityLevel>> KnownConflicts = new List<Tuple<string, string, ECompatibilityLevel>>
        {
            Tuple.Create("RTSS", "RivaTuner Statistics Server", ECompatibilityLevel.Crash),
            Tuple.Create("NahimicSvc64", "Nahimic audio", ECompatibilityLevel.Crash),
            Tuple.Create("NahimicSvc32", "Nahimic audio", ECompatibilityLevel.Crash)
        };

        private static readonly HashSet<string> Named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The conflicting programs running now, one a line; empty when there are none.</summary>
        public static string GetIncompatiblityMessage(EWarningFrequency warningFrequency, ECompatibilityLevel compatibilityLevel)
        {
            var running = new HashSet<string>(Process.GetProcesses().Select(p => p.ProcessName), StringComparer.OrdinalIgnoreCase);
            var found = KnownConflicts
                .Where(c => c.Item3 == compatibilityLevel || c.Item3 == ECompatibilityLevel.Incompatible)
                .Where(c => running.Contains(c.Item1))
                .ToList();

            lock (Named)
            {
                if (warningFrequency != EWarningFrequency.Always)
                {
                    found = found.Where(c => Named.Add(c.Item1)).ToList();
                }
            }

            return string.Join(Environment.NewLine, found.Select(c => c.Item2).Distinct());
        }
    }
}
