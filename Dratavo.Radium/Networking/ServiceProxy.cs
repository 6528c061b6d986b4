/*
 * The client's connection to the maker's service. The sign-in flow connects it once the user is
 * signed in and disconnects it on sign-out or when the connection drops; listeners learn of each
 * change through the events.
 */
using System;
using Dratavo.Common;
using Dratavo.Common.Base;

namespace Dratavo.Radium.Networking
{
    public class ServiceProxy : BaseSingleton<ServiceProxy>
    {
        public bool IsConnected { get; private set; }

        public event EventHandler ServiceConnected;

        public event EventHandler LoginComplete;

        /// <summary>Tells whether the connection timed out, and why it ended.</summary>
        public event EventHandler<CEventArgs<bool, string>> ServiceDisconnected;

        public void Connect()
        {
            IsConnected = true;
            ServiceConnected?.Invoke(this, EventArgs.Empty);
            LoginComplete?.Invoke(this, EventArgs.Empty);
        }

        public void Disconnect(bool timedOut, string reason)
        {
            IsConnected = false;
            ServiceDisconnected?.Invoke(this, new CEventArgs<bool, string>(timedOut, reason));
        }
    }
}
