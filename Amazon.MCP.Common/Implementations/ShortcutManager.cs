using System;
using System.Collections.Generic;
using System.IO;
using Amazon.MCP.Common.Contracts;
using Serilog;

namespace Amazon.MCP.Common.Implementations
{
    /// <summary>
    /// Puts a shortcut to a game's main executable in the user's start menu and, when asked, on
    /// the desktop, and keeps their paths in the game's install record so they can be removed.
    /// </summary>
    public class ShortcutManager : IShortcutManager
    {
        private readonly IShortcutDriver _driver;
        private readonly IOSDriver _osDriver;
        private readonly ILaunchConfigProvider _launchConfig;
        private readonly IInstalledGamesPlugin _installedGames;

        public ShortcutManager(IShortcutDriver driver, IOSDriver osDriver, ILaunchConfigProvider launchConfig, IInstalledGamesPlugin installedGames)
        {
            _driver = driver;
            _osDriver = osDriver;
            _launchConfig = launchConfig;
            _installedGames = installedGames;
        }

        /// <summary>
        /// Each place is tried on its own; the result is true only when every shortcut was made.
        /// The places made are saved in the install record either way.
        /// </summary>
        public bool TryCreateShortcuts(GameProductInfo productInfo, GameInstallInfo installInfo, bool includeDesktop)
        {
            var launchConfig = _launchConfig.GetLaunchConfig(installInfo.InstallDirectory, "fuel.json");
            if (launchConfig?.Main == null)
            {
                Log.Error($"[SCM] No main executable for '{installInfo.ProductId}' in '{installInfo.InstallDirectory}'");
                return false;
            }
            var target = Path.Combine(installInfo.InstallDirectory, launchConfig.Main.Command);
            var folders = new List<Func<string>> { () => _osDriver.UserStartMenuPath };
            if (includeDesktop)
                folders.Add(() => _osDriver.UserDesktopPath);

            installInfo.ShortcutLocations = installInfo.ShortcutLocations ?? new List<string>();
            var success = true;
            foreach (var folder in folders)
            {
                try
                {
                    var shortcut = _driver.CreateShortcut(folder(), productInfo.ProductTitle, target, installInfo.InstallDirectory, target);
                    if (!installInfo.ShortcutLocations.Contains(shortcut))
                        installInfo.ShortcutLocations.Add(shortcut);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"[SCM] Couldn't create a shortcut for '{installInfo.ProductId}'");
                    success = false;
                }
            }
            _installedGames.Save(installInfo);
            return success;
        }

        public void RemoveShortcuts(GameInstallInfo installInfo)
        {
            foreach (var shortcut in installInfo.ShortcutLocations ?? new List<string>())
            {
                if (File.Exists(shortcut))
                    File.Delete(shortcut);
            }
        }
    }
}
