using System;
using System.Runtime.InteropServices;
using Dratavo.Common.Base;
using Dratavo.Radium.Notifications;

namespace Dratavo.Radium.Desktop.Adapters
{
    /// <summary>The front end's window: shown and closed on the client's word, its focus told back.</summary>
    public class WindowAdapter
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>The front end shows its window and brings it forward.</summary>
        public event EventHandler ShowWindow;

        /// <summary>The client is shutting down; the front end closes.</summary>
        public event EventHandler RequestShutdown;

        public void RaiseShowWindow() => ShowWindow?.Invoke(this, EventArgs.Empty);

        public void RaiseRequestShutdown() => RequestShutdown?.Invoke(this, EventArgs.Empty);

        /// <summary>Brings the window with the handle to the foreground.</summary>
        public void Focus(IntPtr handle) => SetForegroundWindow(handle);

        /// <summary>Called by the front end when its window gains (true) or loses focus.</summary>
        public void FocusChanged(bool focused) => BaseSingleton<NotificationManager>.Instance.SetWindowFocused(focused);
    }
}
