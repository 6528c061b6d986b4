using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Dratavo.Logging;

namespace Dratavo.Radium.Utilities
{
    /// <summary>Whether the client runs as an administrator, and its relaunch as one.</summary>
    public static class UacHelper
    {
        private static readonly LogCategory Logger = new LogCategory("UacHelper");

        public static bool IsProcessElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Starts the client again elevated, with args and /uac (which makes it take over from this
        /// one); false when the user declines.
        /// </summary>
        public static bool ElevateProcess(IEnumerable<string> args)
        {
            var arguments = string.Join(" ", (args ?? new string[0]).Concat(new[] { "/uac" }).Select(a => "\"" + a + "\""));
            try
            {
                Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location, arguments) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch (Win32Exception ex)
            {
                Logger.Warn(ex, "Elevation was declined.");
                return false;
            }
        }
    }
}
