/*
 * Keeps the client up to date through its self-updater (ValreZa.exe beside it). At start-up it
 * asks the updater whether the chosen branch has a newer build (exit code 1: yes); installing one,
 * or switching branch, hands over to the updater, which restarts the client once done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium;
using Dratavo.Radium.Settings;

namespace Dratavo.UpdaterCore
{
    /// <summary>The branches of builds the client can follow.</summary>
    public enum ReleaseTypes
    {
        Release,
        Beta,
        Alpha
    }

    public class ClientUpdater : BaseSingleton<ClientUpdater>
    {
        private static readonly LogCategory Logger = new LogCategory("ClientUpdater");
        private const string UpdaterFileName = "ValreZa.exe";
        private const int UpdateAvailable = 1;

        /// <summary>The updater is about to take over: the client prepares to exit.</summary>
        public event EventHandler ClientUpdating;

        private static string UpdaterPath => Path.Combine(RadiumApp.ApplicationPath, UpdaterFileName);

        /// <summary>
        /// Shows the update check while the updater is asked; true when an update was started and the
        /// client must exit.
        /// </summary>
        public bool CheckForUpdates()
        {
            RadiumApp.RaiseShowUpdateCheck(null);
            try
            {
                var branch = BaseSettings<GlobalSettings>.Instance.ReleaseType;
                using (var check = Process.Start(new ProcessStartInfo(UpdaterPath, "--check " + branch) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    if (!check.WaitForExit(30000) || check.ExitCode != UpdateAvailable)
                    {
                        return false;
                    }
                }

                Logger.Info("Update available", new { branch });
                Update(branch);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Update check failed.");
                return false;
            }
            finally
            {
                RadiumApp.RaiseCloseUpdateCheck();
            }
        }

        /// <summary>Follows another branch from now on: the updater installs its build and the client exits.</summary>
        public void SwitchBranch(ReleaseTypes releaseType)
        {
            BaseSettings<GlobalSettings>.Instance.ReleaseType = releaseType;
            BaseSettings<GlobalSettings>.Instance.Save();
            Update(releaseType);
            RadiumApp.Shutdown();
        }

        private void Update(ReleaseTypes branch)
        {
            ClientUpdating?.Invoke(this, EventArgs.Empty);
            var client = Assembly.GetEntryAssembly().Location;
            Process.Start(new ProcessStartInfo(UpdaterPath, $"--update {branch} {Process.GetCurrentProcess().Id} \"{client}\"") { UseShellExecute = false });
        }
    }
}
