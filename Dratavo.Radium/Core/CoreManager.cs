/*
 * Holds the client's state in one static property, writes its settings, and stops it. Shutdown and
 * SaveToDisk lock the same object, so a save can't interleave with the switch to Stopping.
 * Shutdown changes the state under the lock, then disconnects and disposes the plug-ins outside
 * it.
 */
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Enumerations;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Plugins;
using Dratavo.Radium.Settings;

namespace Dratavo.Radium.Core
{
    /// <summary>The client's state, its saved settings, and its orderly stop.</summary>
    public static class CoreManager
    {
        private static readonly LogCategory Logger = new LogCategory("CoreManager");
        private static readonly object Sync = new object();

        public static EClientState State { get; private set; } = EClientState.Starting;

        public static void ChangeState(EClientState state)
        {
            Logger.Info("Client state", new { From = State, To = state });
            State = state;
        }

        /// <summary>Signs out and shuts the plug-ins down; once.</summary>
        public static void Shutdown()
        {
            lock (Sync)
            {
                // The check and the change share one lock, so of two concurrent callers only the
                // first goes on; later calls return at once.
                if (State == EClientState.Stopping)
                {
                    return;
                }
                ChangeState(EClientState.Stopping);
            }

            // Disconnects only when a connection is open.
            if (BaseSingleton<ServiceProxy>.Instance.IsConnected)
            {
                BaseSingleton<ServiceProxy>.Instance.Disconnect(false, "Client shutdown");
            }
            PluginManager.Instance.Dispose();
        }

        /// <summary>Writes the settings that changed since they were last written, or all of them when forced.</summary>
        public static void SaveToDisk(bool force)
        {
            lock (Sync)
            {
                // Each settings store is checked on its own, so only the dirty ones are written
                // unless forced.
                if (force || BaseSettings<GlobalSettings>.Instance.IsDirty)
                {
                    BaseSettings<GlobalSettings>.Instance.Save();
                }
                if (force || BaseSettings<VoiceSettings>.Instance.IsDirty)
                {
                    BaseSettings<VoiceSettings>.Instance.Save();
                }
                // No dirty flag is checked for the startup settings, so they are written only on a
                // forced save.
                if (force)
                {
                    StartupSettings.Save();
                }
            }
        }
    }
}
