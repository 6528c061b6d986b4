using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Voice;

namespace Dratavo.Radium.Friends
{
    /// <summary>
    /// The user's calls with friends live on the service connection: when it ends, so does the
    /// call, as timed out when the connection did.
    /// </summary>
    public class FriendsManager : BaseSingleton<FriendsManager>
    {
        public void Initialize()
        {
            BaseSingleton<ServiceProxy>.Instance.ServiceDisconnected += ServiceProxy_ServiceDisconnected;
        }

        public void Shutdown()
        {
            BaseSingleton<ServiceProxy>.Instance.ServiceDisconnected -= ServiceProxy_ServiceDisconnected;
            VoiceManager.Instance.Hangup();
        }

        private void ServiceProxy_ServiceDisconnected(object sender, CEventArgs<bool, string> e)
        {
            VoiceManager.Instance.Hangup(e.Value1);
        }
    }
}
