using System;

namespace Dratavo.Radium.Desktop.Adapters
{
    /// <summary>The user's wish, from the front end, to connect again or to go on offline.</summary>
    public class SessionAdapter
    {
        public event EventHandler LagunaRequestedConnect;

        public event EventHandler LagunaRequestedGoOffline;

        public void RequestConnect() => LagunaRequestedConnect?.Invoke(this, EventArgs.Empty);

        public void RequestGoOffline() => LagunaRequestedGoOffline?.Invoke(this, EventArgs.Empty);
    }
}
