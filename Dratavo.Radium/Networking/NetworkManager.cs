using System.Net.NetworkInformation;
using Dratavo.Common.Base;

namespace Dratavo.Radium.Networking
{
    public enum NetworkStatusType
    {
        ClientStarting,
        Online,
        Offline
    }

    /// <summary>Whether the client can reach the network.</summary>
    public class NetworkManager : BaseSingleton<NetworkManager>
    {
        public NetworkStatusType NetworkStatus { get; set; }

        /// <summary>Looks whether the machine is on a network, and sets NetworkStatus to match.</summary>
        public bool CheckConnection()
        {
            var online = NetworkInterface.GetIsNetworkAvailable();
            NetworkStatus = online ? NetworkStatusType.Online : NetworkStatusType.Offline;
            return online;
        }
    }
}
