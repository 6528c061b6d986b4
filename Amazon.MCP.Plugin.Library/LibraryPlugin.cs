/*
 * Answers library queries from the entitlements database and the installed-games store, and
 * completes game installs. InstallGame reads the game's fuel.json and runs each post-install
 * command that resolves inside the install directory, unless storage shows it already ran since
 * the file last changed. It then registers an uninstaller, saves the install record and publishes
 * InstallStateChangedMessage. A refresh can resync entitlements first, then rebuilds each owned
 * game's install and running state into a per-product cache kept across calls. It publishes a copy
 * of that cache with a flag saying whether any install state changed, and TryRefreshGamesListAsync
 * adds one resync-and-retry when an entitlement is reported invalid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Utilities;
using MCP.Plugin.InstalledGames;

namespace Amazon.MCP.Plugin.Library
{

    public class LibraryPlugin : ILibraryPlugin
    {
        private readonly IMessengerHub _messengerHub;
        private readonly IEntitlementsDatabase _entitlementDb;
        private readonly ISecureStoragePlugin _storage;
        private readonly ILaunchConfigProvider _launchConfigProvider;
        private readonly IProcessLauncher _processLauncher;
        private readonly IMetricsPlugin _metrics;
        private readonly IInstalledGamesPlugin _installedGames;
        private readonly IRegisterInstallation _registerInstall;
        /// <summary>
        /// Namespace for every key this class writes to secure storage, so post-install timestamps
        /// don't mix with other plugins' keys.
        /// </summary>
        private readonly String _storageContext = "MCP.Plugin.Library";

        /// <summary>
        /// Last known state per product; it lives across refreshes and is what each refresh
        /// compares against to decide whether anything changed. A GamesList refresh empties it
        /// first.
        /// </summary>
        private Dictionary<ProductId, GameStateInfo> _pidToGameStates = new Dictionary<ProductId, GameStateInfo>();


        /// <summary>
        /// Passed as the limit to ActiveEntitlements whenever the owned list is built.
        /// </summary>
        private static readonly int MAX_RESULTS = 100;

        public LibraryPlugin(IMessengerHub messengerHub,
            IMetricsPlugin metrics,
            IEntitlementsDatabase entitlementDb,
            ISecureStoragePlugin storage,
            ILaunchConfigProvider launchConfigProvider,
            IProcessLauncher processLauncher,
            IInstalledGamesPlugin installedGames,
            IRegisterInstallation registerInstall)
        {
            _messengerHub = messengerHub;
            _entitlementDb = entitlementDb;
            _metrics = metrics;
            _storage = storage;
            _launchConfigProvider = launchConfigProvider;
            _processLauncher = processLauncher;
            _installedGames = installedGames;
            _registerInstall = registerInstall;
        }

        /// <summary>
        /// True when the entitlements database has a record for the product, whether or not the
        /// game is installed.
        /// </summary>
        public bool GameRegistered(ProductId productId)
        {
            return GetGame(productId) != null;
        }

        public List<Game> OwnedGames
        {
            get
            {
                Log.Information("LibraryPlugin.OwnedGames()");
                var mapper = new GameMapper();
                // Each read queries the database again and builds new Game objects, so callers get
                // a fresh list and repeated reads repeat the query.
                return _entitlementDb.ActiveEntitlements(MAX_RESULTS).Select(g => mapper.Convert(g)).ToList();
            }
        }

        public async Task<bool> UpdateEntitledGamesList()
        {
            // The returned flag is what a GamesList refresh starts from as its change indicator.
            return await _entitlementDb.SyncGoods(null);
        }

        public Game GetGame(ProductId productId)
        {
            Log.Information($"LibraryPlugin.GetGame({productId})");
            var g = _entitlementDb.Get(productId);
            if (g == null)
            {
                return null;
            }
            var mapper = new GameMapper();
            return mapper.Convert(g);
        }

        public GameInstallInfo GetGameInstallInfo(ProductId productId)
        {
            return _installedGames.Get(productId);
        }

        public List<Game> InstallableGames
        {
            get
            {
                Log.Information("LibraryPlugin.InstallableGames()");
                // Keeps only the owned games the installed-games store reports as installed; each
                // read reruns the full OwnedGames query.
                return OwnedGames.Where(g => _installedGames.IsInstalled(g.ProductId)).ToList();
            }
        }

        #region Product Installation and Uninstallation

        /// <summary>
        /// Returns true when no timestamp is stored for this file, or when the file was written
        /// after the stored run. For example, a file last written at 10:00 UTC with a stored run at
        /// 10:05 UTC is skipped, while a file rewritten at 10:10 by a patch runs again.
        /// </summary>
        private bool PostInstallNeedsRun(string fileToRun)
        {
            Log.Information($"LibraryPlugin.PostInstallNeedsRun({fileToRun})");
            var needsToRun = true;
            // read last runtime to see if we've run it or not
            String lastRunString = _storage.Get(_storageContext, fileToRun + "?lastRun");
            if (lastRunString != null)
            {
                var fileModTime = File.GetLastWriteTimeUtc(fileToRun);
                // Must use the exact format written by PostInstallStoreLastRun, or ParseExact
                // throws; both sides are UTC, so the comparison with the file time lines up.
                var lastRun = DateTime.ParseExact(lastRunString, "yyyy-MM-ddTHH:mm:ss.fffZ", null);
                if (lastRun >= fileModTime)
                {
                    needsToRun = false; // we already completed this half of the post install
                }
            }
            Log.Information($"[LIB] PostInstallNeedsRun for '{fileToRun}' returned '{needsToRun}'");
            return needsToRun;
        }

        /// <summary>
        /// Called only after a step succeeds, so a step that failed or gave an unlisted exit code
        /// has no timestamp and is run again on the next install.
        /// </summary>
        private void PostInstallStoreLastRun(string fileToRun)
        {
            Log.Information($"LibraryPlugin.PostInstallStoreLastRun({fileToRun})");
            _storage.Put(_storageContext, fileToRun + "?lastRun", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
        }

        /// <summary>
        /// Both paths are made absolute, which resolves any "..", and the base gets one trailing
        /// separator so that a base of C:\Games\Foo does not match C:\Games\FooBar\setup.exe. An
        /// empty base stands for the current directory, and the prefix test ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            var root = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public virtual EInstallUpdateProductResult InstallGame(ProductId productId, GameInstallInfo installInfo,
            CancellationToken? cancelToken)
        {
            Log.Information($"LibraryPlugin.InstallGame({productId}, {installInfo?.InstallDirectory}, {cancelToken})");
            var result = EInstallUpdateProductResult.Success;
            // load fuel.json and attempt to call its post install steps
            var launchConfig = _launchConfigProvider.GetLaunchConfig(installInfo.InstallDirectory, "fuel.json");
            if (launchConfig == null)
            {
                Log.Error($"Failed to load launch config for game '{productId.Id}' from '{installInfo.InstallDirectory}'");
                return EInstallUpdateProductResult.StartGameFailed;
            }
            _messengerHub.Publish(new GameInstallingMessage(this, productId));

            foreach (var postInstall in launchConfig.PostInstall)
            {
                // Path.Combine returns Command itself when Command is rooted, and ".." segments
                // survive the combine, which is why the containment check below is needed.
                var fileToRun = Path.Combine(installInfo.InstallDirectory, postInstall.Command ?? string.Empty);
                // Used only in log lines.
                var cmd = $"'{fileToRun} {String.Join(",", postInstall.Args ?? new string[0])}'";
                Log.Information($"[LIB] Running '{cmd}'");
                // Entries with an empty command are skipped completely, including the cancellation
                // check.
                if (!String.IsNullOrEmpty(postInstall.Command))
                {
                    if (!IsInsideDirectory(installInfo.InstallDirectory, fileToRun))
                    {
                        Log.Error($"[LIB] PostInstall command '{postInstall.Command}' is outside of install directory '{installInfo.InstallDirectory}'");
                        result = EInstallUpdateProductResult.StartGameFailed;
                        break;
                    }
                    // Stays null when fuel.json lists no valid return codes, and null is what the
                    // launcher then receives.
                    int[] validReturns = null;
                    if (postInstall.ValidReturns != null && postInstall.ValidReturns.Length > 0)
                    {
                        validReturns = postInstall.ValidReturns;
                    }
                    // only run it if our file's been updated since the last runtime
                    if (PostInstallNeedsRun(fileToRun))
                    {
                        // we are running an action, do processing, and then mark the file that's just been processed
                        var startTime = System.DateTime.Now;
                        var postInstallResult = _processLauncher.LaunchProcess("PostInstall", null, fileToRun, postInstall.Args, true, validReturns, null);
                        Log.Information($"[LIB] Post install completed with result '{postInstallResult.Status}', exit code: '{postInstallResult.ExitCode}', process took '{(DateTime.Now - startTime).ToString()}'");

                        switch (postInstallResult.Status)
                        {
                            case LaunchResult.EStatus.Success:
                                PostInstallStoreLastRun(fileToRun);
                                break;
                            // No timestamp is stored and result stays Success, so the install
                            // continues and this step runs again next time.
                            case LaunchResult.EStatus.BadReturn:
                                {
                                    Log.Error($"[LIB] Result exit code was '{postInstallResult.ExitCode}', expecting one of '{String.Join(",", validReturns ?? new int[0])}'");
                                    // Keep going, this is probably fine! Some installers return nonzero on success and looping through big DLLs over and over again is slow.
                                    break;
                                }
                            case LaunchResult.EStatus.Error:
                                result = EInstallUpdateProductResult.StartGameFailed;
                                Log.Error(postInstallResult.Exception, $"[LIB] PostInstall process '{cmd}' failed");
                                break;
                            default:
                                result = EInstallUpdateProductResult.StartGameFailed;
                                Log.Error($"[LIB] PostInstall process '{cmd}' failed");
                                break;
                        }

                        // Stops at the first failing step; later post-install steps are not run.
                        if (result != EInstallUpdateProductResult.Success)
                        {
                            break; // early out here
                        }
                    }

                    // Cancellation is seen only between non-empty steps; returning here skips
                    // marking the game installed, saving it and publishing the change.
                    if (cancelToken != null && cancelToken.Value.IsCancellationRequested)
                    {
                        return EInstallUpdateProductResult.Canceled;
                    }
                }
            }

            // On any failure Installed is set false on the caller's object, but nothing is saved
            // or published.
            installInfo.Installed = (result == EInstallUpdateProductResult.Success);
            if (installInfo.Installed)
            {
                var dbEntry = _entitlementDb.Get(productId);
                installInfo.InstallDate = DateTime.Now;
                var mainExe = Path.Combine(installInfo.InstallDirectory, launchConfig.Main.Command);
                // The size comes from walking the whole install directory, so it reflects
                // everything the post-install steps left there.
                _registerInstall.RegisterUninstaller(productId, dbEntry, installInfo, FileUtilities.CalcDirectorySize(installInfo.InstallDirectory), mainExe, 0);
                // Set just before saving so the stored record is keyed by this product.
                installInfo.Id = productId.Id;
                _installedGames.Save(installInfo);
                _messengerHub.Publish(new InstallStateChangedMessage());
            }
            return result;
        }

        public void ClearEntitlementsDb()
        {
            Log.Information("[LIB] Clearing all entitlements");
            _entitlementDb.RemoveAll();
        }

        #endregion

        #region Refresh Data Query

        /// <summary>
        /// Runs refreshGamesListAsync; if an entitlement is reported invalid, it resyncs
        /// entitlements with the server and runs the refresh once more.
        /// </summary>
        public async Task<GameInstallInstancesRefreshed> TryRefreshGamesListAsync(ELibraryRefreshType refreshType = ELibraryRefreshType.GamesList, ProductId[] filter = null)
        {
            Log.Information("[LIB] InstallUpdateController.RefreshGamesList()");
            try
            {
                try
                {
                    return await refreshGamesListAsync(refreshType, filter);
                }
                catch (AggregateException ae)
                {
                    // Rethrows the first inner exception with its original stack, so an
                    // invalid-entitlement exception wrapped in an AggregateException still reaches
                    // the handler below; other exceptions propagate to the caller.
                    ExceptionDispatchInfo.Capture(ae.InnerException).Throw();
                }
            }
            catch (DbEntitlementInvalidException eie)
            {
                Log.Warning(
                    $"Entitlement is invalid '{eie.ProdId}', '{eie.ProdInfo.ProductTitle}', resyncing with server and trying again");
                // Only one retry: if the second refresh throws again, that exception goes to the
                // caller.
                await UpdateEntitledGamesList();
                return await refreshGamesListAsync(refreshType, filter);
            }

            return null;
        }

        public async Task<GameInstallInstancesRefreshed> refreshGamesListAsync(ELibraryRefreshType refreshType = ELibraryRefreshType.GamesList, ProductId[] filter = null)
        {
            bool changeDetected = false;
            if (refreshType == ELibraryRefreshType.GamesList)
            {
                // With the cache empty, every game listed below counts as a change, so a GamesList
                // refresh reports a change whenever any game is owned.
                _pidToGameStates.Clear();
                changeDetected = await UpdateEntitledGamesList();
            }

            var games = OwnedGames;
           
            foreach (var game in games)
            {
                // Games outside the filter keep their previous cache entry; after a GamesList
                // refresh has cleared the cache they are simply absent.
                if (filter == null || filter.Contains(game.ProductId))
                {
                    var gameInstallState = EGameInstallState.NotInstalled;
                    var gameRunningState = EGameRunningState.NotRunning;
                    if (_installedGames.IsInstalled(game.ProductId))
                    {
                        gameInstallState = EGameInstallState.Installed;
                        if (_installedGames.IsRunning(game.ProductId))
                        {
                            gameRunningState = EGameRunningState.Running;
                        }

                        // The update check is awaited once per installed game and only on a
                        // GamesList refresh; other refresh types report installed games as
                        // Installed.
                        if (refreshType == ELibraryRefreshType.GamesList && !await _installedGames.IsUpToDate(game.ProductId))
                        {
                            gameInstallState = EGameInstallState.InstalledAndNeedsUpdate;
                        }
                    }
                   
                    GameStateInfo currentGameInfo = null;
                    // Only install state is compared: a game going from Installed to InstalledAndNeedsUpdate
                    // sets the flag, but one that merely starts or stops running does not.
                    if (!_pidToGameStates.TryGetValue(game.ProductId, out currentGameInfo) ||
                        currentGameInfo?.InstallState != gameInstallState)
                    {
                        changeDetected = true;
                    }

                    _pidToGameStates[game.ProductId] = new GameStateInfo
                    {
                        GameRef = game,
                        InstallState = gameInstallState,
                        RunningState = gameRunningState,
                        IsDeveloperMode = _entitlementDb.Get(game.ProductId)?.IsDeveloper ?? false
                    };
                }
            }

            // The dictionary is copied, so subscribers keep a stable snapshot while later
            // refreshes change the cache.
            var retValue = new GameInstallInstancesRefreshed(new Dictionary<ProductId, GameStateInfo>(_pidToGameStates), refreshType, changeDetected);
            _messengerHub.Publish(new GameInstallInstancesRefreshedMessage(this, retValue));
            return retValue;
        }

        #endregion

    }
}
