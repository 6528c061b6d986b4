using System;
using System.Windows;
using Dratavo.Logging;

namespace Dratavo.Radium.Windows.Helpers
{
    public static class WindowExtensions
    {
        /// <summary>Hides the window on its own thread; a failure is logged, not thrown.</summary>
        public static void HideSafely(this Window window)
        {
            try
            {
                if (window.Dispatcher.CheckAccess())
                    window.Hide();
                else
                    window.Dispatcher.Invoke(new Action(window.Hide));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to hide window.");
            }
        }

        /// <summary>
        /// Moves the window fully onto the screen and, when an edge of the screen is within distance
        /// of the window's edge, onto that edge.
        /// </summary>
        public static void SnapToScreen(this Window window, int distance)
        {
            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            window.Left = Snap(window.Left, window.ActualWidth > 0 ? window.ActualWidth : window.Width, screen.Left, screen.Right, distance);
            window.Top = Snap(window.Top, window.ActualHeight > 0 ? window.ActualHeight : window.Height, screen.Top, screen.Bottom, distance);
        }

        private static double Snap(double position, double size, double min, double max, int distance)
        {
            if (position - min < distance)
                return min;
            if (max - (position + size) < distance)
                return Math.Max(min, max - size);
            return position;
        }
    }
}
