using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Core;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Voice;
using Microsoft.Win32;

namespace Dratavo.Radium.Utilities
{
    /// <summary>
    /// Follows the machine's sleep: before it sleeps the call is left and the client's state saved;
    /// on waking the connection is checked again.
    /// </summary>
    public class PowerManager : BaseSingleton<PowerManager>
    {
        private static readonly LogCategory Logger = new LogCategory("PowerManager");

        public void Initialize()
        {
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        public void Shutdown()
        {
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            Logger.Info("Power mode changed", new { e.Mode });
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    VoiceManager.Instance.Hangup();
                    CoreManager.SaveToDisk(true);
                    break;
                case PowerModes.Resume:
                    NetworkManager.Instance.CheckConnection();
                    break;
            }
        }
    }
}
