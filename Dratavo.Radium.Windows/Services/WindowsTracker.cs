/*
 * Reports how long the user has been idle by subtracting Windows' time of the last keyboard or
 * mouse input from the current tick count.
 */
using System;
using System.Runtime.InteropServices;
using Dratavo.Radium.Tracking;

namespace Dratavo.Radium.Windows.Services
{
    /// <summary>The user's idle time as Windows tells it (the time of the last keyboard or mouse input).</summary>
    public class WindowsTracker : ITracker
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        public TimeSpan IdleTime
        {
            get
            {
                // Windows requires cbSize to hold the structure's size before the call.
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                if (!GetLastInputInfo(ref info))
                {
                    // If the call fails, the user counts as active rather than idle.
                    return TimeSpan.Zero;
                }
                // Both values are millisecond tick counts that wrap around, so the unchecked
                // unsigned subtraction still gives the right gap. For example, if the tick count
                // has wrapped to 100 and dwTime is 4294967196, the result is 200 ms.
                return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
            }
        }
    }
}
