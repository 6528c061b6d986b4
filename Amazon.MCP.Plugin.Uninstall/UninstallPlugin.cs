/*
 * Uninstalls games and, on request, wipes all launcher data for every user. Removing a game
 * unregisters its uninstaller, removes its shortcuts, deletes its files by manifest, then saves
 * its record as not installed and publishes change messages. A full wipe runs that removal for
 * each installed game, clears each user's registry tree and roaming folder, and then wipes app
 * config and secure storage. A separate method copies the game remover program into a hidden
 * folder under a library root.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Amazon.MCP.Common.CommandLineParser;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Resources;
using Microsoft.Win32;
using Serilog;
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.Plugin.Uninstall
{
    public class UninstallPlugin : IUninstallPlugin
    {
        private readonly IEntitlementsDatabase _entitlementDb;
        private readonly ISecureStoragePlugin _storage;
        private readonly IRegisterInstallation _registerInstall;
        private readonly IInstalledGamesPlugin _installedGames;
        private readonly IOSServicesDriver _osServicesDriver;
        private readonly IMessengerHub _hub;
        private readonly IShortcutManager _shortcutManager;
        private readonly IAppConfigPlugin _appConfig;
        private readonly ISecureStoragePlugin _secureStorage;
        private readonly IOSDriver _osDriver;
        private readonly IUserLogDatabase _userDb;
        private readonly IMetricsPlugin _metrics;

        private readonly string _storageContext = "MCP.Plugin.Uninstall";

        public UninstallPlugin(IEntitlementsDatabase entitlementDb, IRegisterInstallation registerInstall,
            IInstalledGamesPlugin installedGames, IOSServicesDriver osServicesDriver,
            IOSDriver osDriver, IMessengerHub hub, ISecureStoragePlugin storage,
            IShortcutManager shortcutManager, IAppConfigPlugin appConfig,
            ISecureStoragePlugin secureStorage, IUserLogDatabase userDb, IMetricsPlugin metrics)
        {
            _entitlementDb = entitlementDb;
            _storage = storage;
            _registerInstall = registerInstall;
            _installedGames = installedGames;
            _osServicesDriver = osServicesDriver;
            _osDriver = osDriver;
            _hub = hub;
            _shortcutManager = shortcutManager;
            _appConfig = appConfig;
            _secureStorage = secureStorage;
            _userDb = userDb;
            _metrics = metrics;
        }

        public void DeleteDBDataFromDisk()
        {
            _appConfig.WipeData();
            _secureStorage.Wipe();
        }

        public bool IsRunning(ProductId productId)
        {
            return _installedGames.IsRunning(productId);
        }

        public void RemoveUser(string user)
        {
            tryRemoveRegistry(user);
            tryRemoveAppData(user);
        }

        /// <summary>
        /// Any exception from a game or user step skips the remaining steps, the data wipe and the
        /// success metric, and the method returns false. Most per-game and per-user helpers catch
        /// their own errors, but unregistering and shortcut removal do not, so their failures end
        /// up here.
        /// </summary>
        public bool TryUninstallAll()
        {
            // Passes 1000 to All; only the games it returns are deleted.
            const int MAX_GAMES_NOT_PAGINATED = 1000;
            try
            {
                foreach (var gameInstallInfo in _installedGames.All(MAX_GAMES_NOT_PAGINATED))
                {
                    DeleteGame(gameInstallInfo.ProductId);
                }
                foreach (var user in _userDb.AllUsers())
                {
                    RemoveUser(user);
                }
                // Runs only after every game and user step has finished, so those steps still have
                // the stored data to read.
                DeleteDBDataFromDisk();

                _metrics
                    .AddCounter($"Uninstall:{AppDataRemoverArgs.Modes.All.ToString()}",
                        MetricStrings.METRIC_Success);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Couldn't uninstall all users");
                return false;
            }
        }

        /// <summary>
        /// Each failure is logged and swallowed, so RemoveUser never fails on this step.
        /// </summary>
        private void tryRemoveAppData(string user)
        {
            if (user.Contains(@"\"))
            {
                // remove any leading domain 
                user = user.Substring(user.LastIndexOf(@"\", StringComparison.Ordinal) + 1);
            }

            try
            {
                // Deletes recursively, so the whole folder tree goes with its contents.
                Directory.Delete($@"C:\Users\{user}\AppData\Roaming\Twitch", true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error removing appdata");
            }
        }

        /// <summary>
        /// The key path is built from the id returned for the user name, under HKEY_USERS. A
        /// missing key or a failed lookup throws, and the exception is logged and ignored.
        /// </summary>
        private void tryRemoveRegistry(string user)
        {
            try
            {
                var uid = _osServicesDriver.UseridForUsername(user);
                Registry.Users.DeleteSubKeyTree($@"{uid}\SOFTWARE\Twitch");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error removing registry");
            }
        }

        /// <summary>
        /// Returns true only after the copy succeeds; any failure creating the folder, deleting the
        /// old file or copying is logged and gives false.
        /// </summary>
        public bool TryEnsureUninstallerExeInLibraryDir(string libraryRootDir)
        {
            var uninstallDir = Path.Combine(libraryRootDir, "_uninstaller");
            try
            {
                if (!Directory.Exists(uninstallDir))
                {
                    Directory.CreateDirectory(uninstallDir);
                }

                // Failing to hide the folder is logged but does not stop the copy.
                try
                {
                    var info = new DirectoryInfo(uninstallDir);
                    info.Attributes = info.Attributes | FileAttributes.Hidden;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Couldn't set uninstaller dir to hidden");
                }

                var dest = Path.Combine(uninstallDir, "TwitchGameRemover.exe");
                // File.Copy without overwrite throws when the target exists, so an older copy is
                // deleted first.
                if (File.Exists(dest))
                {
                    File.Delete(dest);
                }

                File.Copy(_osDriver.AppRemoverLocation, dest);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Couldn't copy uninstaller or uninstaller dependency files");
            }
            return false;
        }

        /// <summary>
        /// Shortcut removal reads the install record before DeleteGameFiles saves it as not
        /// installed. Only DeleteGameFiles catches its own errors.
        /// </summary>
        public void DeleteGame(ProductId productId)
        {
            DeleteUninstallerOSLink(productId);
            DeleteGameShortcuts(productId);
            DeleteGameFiles(productId);
        }

        /// <summary>
        /// Returns without deleting anything if the folder is null or missing. It also does nothing
        /// for a drive root such as "C:\", for which GetDirectoryName returns null.
        /// </summary>
        public void DeleteGameFilesByManifest(Manifest manifest, string installDir)
        {
            if (installDir == null)
            {
                return;
            }

            if (!Directory.Exists(installDir))
            {
                return;
            }

            if (Path.GetDirectoryName(installDir) == null)
            {
                return;
            }

            // With a null manifest no files are deleted, but an already empty folder is still
            // removed.
            manifest?.DeleteFiles(installDir);
            // Remove install folder if it is empty now
            if (!Directory.EnumerateFileSystemEntries(installDir).Any())
            {
                // The delete is non-recursive and runs only after the emptiness check, so it never
                // removes leftover files.
                Directory.Delete(installDir);
            }
        }

        public void DeleteGameFiles(ProductId productId)
        {
            try
            {
                Log.Information($"[UIN] Uninstalling game files for '{productId.Id}'");
                var gameInfo = _installedGames.Get(productId);
                if (gameInfo == null)
                {
                    Log.Warning($"Couldn't find InstallInfo for '{productId}'");
                    return;
                }

                DeleteGameFilesByManifest(gameInfo.ManifestData, gameInfo.InstallDirectory);

                // The record is kept and saved with install state and versions cleared, not
                // removed.
                gameInfo.Installed = false;
                gameInfo.InstallVersion = null;
                gameInfo.InstallVersionName = null;
                gameInfo.Id = productId.Id;
                _installedGames.Save(gameInfo);

                // Published only after the save succeeds; any earlier exception skips both
                // messages.
                _hub.Publish(new InstallStateChangedMessage());
                _hub.Publish(new GameDeletedMessage());
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error removing game for {productId.Id}");
            }
        }

        public void DeleteUninstallerOSLink(ProductId productId)
        {
            _registerInstall.UnregisterUninstaller(productId);
        }

        /// <summary>
        /// Without an install record nothing is removed and only a warning is logged.
        /// </summary>
        public void DeleteGameShortcuts(ProductId productId)
        {
            var install = _installedGames.Get(productId);
            if (install == null)
            {
                Log.Warning($"Couldn't remove shortcuts for '{productId}', product info missing");
                return;
            }

            _shortcutManager.RemoveShortcuts(install);
        }
    }
}
