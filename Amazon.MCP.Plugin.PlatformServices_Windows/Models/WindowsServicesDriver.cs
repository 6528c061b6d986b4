/*
 * Gives the current Windows account name and a username's security id, and turns keeping the
 * machine awake on and off through the thread execution state.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Amazon.MCP.Common.Contracts;
using Serilog;

namespace Amazon.MCP.Plugin.PlatformServices_Windows.Models
{
    public class WindowsServicesDriver : IOSServicesDriver
    {
        [Flags]
        private enum ExecutionState : uint
        {
            SystemRequired = 0x00000001,
            /// <summary>
            /// Continuous keeps the flags in force until the same thread calls again; alone it
            /// clears SystemRequired, which is how AllowSleep works.
            /// </summary>
            Continuous = 0x80000000
        }

        [DllImport("kernel32.dll")]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState flags);

        public string CurrentUser => WindowsIdentity.GetCurrent().Name;

        public string UseridForUsername(string username)
        {
            // Translate throws when the name maps to no account; a known name gives its SID
            // string.
            return new NTAccount(username).Translate(typeof(SecurityIdentifier)).Value;
        }

        /// <summary>Keeps the machine awake, e.g. while a game downloads, until AllowSleep.</summary>
        public void PreventSleep()
        {
            SetExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired);
        }

        public void AllowSleep()
        {
            SetExecutionState(ExecutionState.Continuous);
        }

        private static void SetExecutionState(ExecutionState state)
        {
            try
            {
                SetThreadExecutionState(state);
            }
            catch (Exception ex)
            {
                // A failed change is only logged, and the sleep state stays as it was.
                Log.Warning(ex, "Couldn't change the sleep state");
            }
        }
    }
}
