using System;
using Dratavo.Common.Base;

namespace Dratavo.Radium.Notifications
{
    /// <summary>Tells when the client's visible window, the front end's, gains or loses focus.</summary>
    public class NotificationManager : BaseSingleton<NotificationManager>
    {
        private bool _isWindowFocused;

        public event EventHandler WindowGotFocus;

        public event EventHandler WindowLostFocus;

        public void SetWindowFocused(bool focused)
        {
            if (_isWindowFocused == focused)
            {
                return;
            }
            _isWindowFocused = focused;
            (focused ? WindowGotFocus : WindowLostFocus)?.Invoke(this, EventArgs.Empty);
        }
    }
}
