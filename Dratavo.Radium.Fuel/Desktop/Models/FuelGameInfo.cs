/*
 * Builds a library entry from a launcher GameStateInfo by copying its ID, title, icon and
 * developer-mode flag. It maps the launcher's install and running states onto local enums by name.
 * The derived flags and InvokeType turn the install state into the action for the item: install,
 * update or launch.
 */
using Amazon.MCP.Common.Messages;
using Dratavo.Logging;
using Dratavo.Radium.Desktop.Framework;
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public class FuelGameInfo : IDesktopAdapterModel
    {
        private static readonly LogCategory Log = new LogCategory(nameof(FuelGameInfo));

        /// <summary>
        /// Launcher states are matched to these members by exact, case-sensitive name, so renaming
        /// a member breaks the mapping.
        /// </summary>
        public enum GameInstallState
        {
            NotInstalled, Installed, InstalledAndNeedsUpdate, Running
        }

        public enum GameRunningState
        {
            NotRunning, Running
        }

        //Properties
        public string ID { get; set; }
        public string Title { get; set; }
        public string ProductIconUri { get; set; }
        public GameInstallState InstallState { get; set; }
        public GameRunningState RunningState { get; set; }
        public bool IsInstalled { get => (InstallState == GameInstallState.Installed); }
        public bool IsInstalledAndNeedsUpdate { get => (InstallState == GameInstallState.InstalledAndNeedsUpdate); }
        public bool IsRunning { get => (RunningState == GameRunningState.Running); }
        public bool IsInDevMode { get; set; }

        //Constructor
        public FuelGameInfo(GameStateInfo gameState, string avatarUrl = null)
        {
            // GameRef and its ProductId are dereferenced without a check, so they must be present
            // in the source state.
            this.ID = gameState.GameRef.ProductId.Id;
            this.Title = gameState.GameRef.Title;
            this.IsInDevMode = gameState.IsDeveloperMode;
            GameInstallState installState;
            // The source enum's name is parsed into the local enum. If no name matches, TryParse
            // leaves the value at its default, NotInstalled, and only a warning is logged.
            if (!Enum.TryParse<GameInstallState>(gameState.InstallState.ToString(), out installState))
            {
                Log.Warn("Failed to parse string to GameInstallState enum", new { gameState.InstallState });
            }
            this.InstallState = installState;
            GameRunningState runningState;
            // As with the install state, an unmatched name falls back to NotRunning after a
            // warning.
            if (!Enum.TryParse<GameRunningState>(gameState.RunningState.ToString(), out runningState))
            {
                Log.Warn("Failed to parse string to GameRunningState enum", new { gameState.RunningState });
            }
            this.RunningState = runningState;
            this.ProductIconUri = gameState.GameRef.ProductIconUri;
        }

        /// <summary>
        /// An item needing an update returns Update, and an Installed item returns Launch. Every
        /// other install state returns Install, including Running, because IsInstalled checks only
        /// for Installed.
        /// </summary>
        public FuelLibraryInvokeType InvokeType
        {
            get
            {
                if (!IsInstalled && !IsInstalledAndNeedsUpdate)
                {
                    return FuelLibraryInvokeType.Install;
                }

                if (IsInstalledAndNeedsUpdate)
                {
                    return FuelLibraryInvokeType.Update;
                }

                return FuelLibraryInvokeType.Launch;
            }
        }
    }
}
