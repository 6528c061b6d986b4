using System;
using Dratavo.Common.Base;
using Dratavo.Radium.Networking;

namespace Dratavo.Radium.Desktop.Adapters
{
    /// <summary>
    /// The user's session as the front end runs it: its sign-in and sign-out, which connect and
    /// disconnect the client, and the user's wish to connect again or to go on offline.
    /// </summary>
    public class SessionAdapter
    {
        public event EventHandler LagunaRequestedConnect;

        public event EventHandler LagunaRequestedGoOffline;

        public void RequestConnect() => LagunaRequestedConnect?.Invoke(this, EventArgs.Empty);

        public void RequestGoOffline() => LagunaRequestedGoOffline?.Invoke(this, EventArgs.Empty);

        public void SignedIn(string username)
        {
            StartupSettings.Username = username;
            BaseSingleton<ServiceProxy>.Instance.Connect();
        }

        public void SignedOut() => BaseSingleton<ServiceProxy>.Instance.Disconnect(false, "Signed out");
    }
}
