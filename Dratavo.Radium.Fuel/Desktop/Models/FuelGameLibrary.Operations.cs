/*
 * Keeps an in-memory map of owned games in step with the library service, and drives install,
 * update, uninstall and launch through two external helper executables whose exit codes are
 * decoded into UI events. Most work runs through FuelCallAsync, which checks login tokens first
 * and routes known exceptions to HandleFuelException. Refreshes go through DoLibraryRefreshAsync,
 * so concurrent callers share one in-flight task. Each refresh swaps _allGames, diffs old against
 * new, and attaches or drops process watchers whose start and stop callbacks trigger further quick
 * refreshes. Only one install or update runs at a time, and a cancelled first install is moved
 * aside and deleted in the background.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common;
using Amazon.MCP.Common.CommandLineParser;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.Plugin.Entitlement.Models;
using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Common.Extensions;
using Dratavo.Logging;
using Dratavo.Radium.Overlay;
using Dratavo.Radium.Overlay.Hooking;
using MCP.Plugin.InstalledGames;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    /// <summary>
    /// Wraps Game Library management in IUp since it doesn't offer a single interface to get it's task done.
    /// Provides members only what is immediately need by Radium & will likely require many changes and improvements
    /// </summary>
    public partial class FuelGameLibrary : BaseSingleton<FuelGameLibrary>, IDisposable
    {
        #region Const

        /// <summary>
        /// Relative paths, resolved against the current working directory when started. The
        /// installer's file name is also used to find and kill stale installer processes before
        /// each install or update.
        /// </summary>
        public const string LauncherPath = @"Fuel\TwitchGameInstaller.exe";
        public const string UninstallerPath = @"Fuel\TwitchGameRemover.exe";
        /// <summary>
        /// Folder created under the first library root; each cancelled partial install is moved
        /// into it as &lt;product id&gt;_&lt;n&gt;, and the whole folder is then deleted in the
        /// background.
        /// </summary>
        public const string DeleteMePath = @"_deleteMe";
        /// <summary>
        /// Number of suffixes tried when moving a partial install: with 3, the names tried are
        /// id_0, id_1 and id_2. If all three already exist, the files are left where they are and
        /// an error is logged.
        /// </summary>
        public const int MaxDeleteRenameRetries = 3;
        #endregion // Const

        #region Globals

        /// <summary>
        /// Static, so recursive deletes of _deleteMe folders started by overlapping RemoveDeleteMe
        /// calls, on any instance, run one at a time.
        /// </summary>
        private static readonly object RemovalLock = new object();

        #endregion // Globals

        #region Events

        /// <summary>
        /// Library refresh started background task
        /// </summary>
        public event EventHandler<ELibraryRefreshType> LibraryRefreshStarted;

        /// <summary>
        /// Event args for LibraryRefreshCompleted
        /// </summary>
        public class LibraryRefreshEventArgs : EventArgs
        {
            /// <summary>
            /// Filled by HandleRefreshResponse: added and modified entries hold the new state, and
            /// removed entries hold the last known state.
            /// </summary>
            public System.Collections.Generic.Dictionary<ProductId, GameStateInfo> GamesAdded { get; set; }
            public System.Collections.Generic.Dictionary<ProductId, GameStateInfo> GamesRemoved { get; set; }
            public System.Collections.Generic.Dictionary<ProductId, GameStateInfo> GamesModified { get; set; }
        }
        /// <summary>
        /// library refresh completed event
        /// </summary>
        public event EventHandler<LibraryRefreshEventArgs> LibraryRefreshCompleted;

        /// <summary>
        /// Event args for LibraryStateChanged
        /// </summary>
        public class LibraryStateChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Snapshot of the library's State and StateContext, taken when the event is raised.
            /// </summary>
            public FuelLibraryState State { get; set; }
            public string StateContext { get; set; }
        }

        /// <summary>
        /// library state has changed
        /// </summary>
        public event EventHandler<LibraryStateChangedEventArgs>  LibraryStateChanged;

        /// <summary>
        /// A message send in response to a library interaction or action, see attached LibraryMessage args (e.g. Update Success)
        /// </summary>
        public event EventHandler<FuelLibraryMessageArgs> LibraryMessage;

        #endregion // Events

        #region Members

        /// <summary>
        /// Changed only through SetLibraryState. TryLaunchProduct compares StateContext against a
        /// game title to decide whether to reset the state to Idle.
        /// </summary>
        public FuelLibraryState State { get; private set; }
        public string StateContext { get; private set; } = "";

        private Amazon.MCP.Common.Contracts.IMessengerHub _hub;
        /// <summary>
        /// Keyed by product id. A refresh replaces the whole dictionary instead of editing it,
        /// which keeps the old one intact for diffing; Clear empties it in place.
        /// </summary>
        private Dictionary<ProductId, GameStateInfo> _allGames = new Dictionary<ProductId, GameStateInfo>();
        // Refresh staggering
        private readonly object _libraryRefreshTaskLock = new object();
        /// <summary>
        /// MinValue means the first throttled full refresh is never skipped. Every unfiltered full
        /// refresh request that passes the throttle stamps this, even one that ends up joining a
        /// refresh already in flight.
        /// </summary>
        private DateTime _lastFullRefresh = DateTime.MinValue;
        private TimeSpan _minTimeBetweenFullRefresh = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Set while TryInstallOrUpdateProduct runs an install or update, and cleared once the
        /// helper's result is dispatched or in its finally block. While set, WantBlockUpdate is
        /// true, a second install is rejected as Busy, and a launch of the same product is refused.
        /// </summary>
        private string _installationInProgressForId = null;
        /// <summary>
        /// Kept in a field so the finally block in TryInstallOrUpdateProduct can kill the helper if
        /// it is still running when the method leaves early.
        /// </summary>
        private ProcessEx _installerProc;
        /// <summary>
        /// At most one watcher per product. Entries are added on launch, or when a refresh finds a
        /// newly listed game with a readable launch config. They are removed when a refresh no
        /// longer lists the game.
        /// </summary>
        private Dictionary<ProductId, ProductRunState> _pidToProcessWatchers = new Dictionary<ProductId, ProductRunState>();
        /// <summary>
        /// The refresh currently in flight, or null. It is read and written under
        /// _libraryRefreshTaskLock and set back to null by a continuation when the refresh
        /// finishes.
        /// </summary>
        private Task<bool> _libraryRefreshTask = null;
        #endregion // Members

        #region Constructor/Dispose

        /// <summary>
        /// Subscribes to the adapter's query-response event for the life of the object; Dispose is
        /// the only place the subscription is removed.
        /// </summary>
        public FuelGameLibrary()
        {
            Laguna.Fuel.FuelLibraryQueryRespondedEvent += FuelAdapter_FuelLibraryQueryRespondedEvent;
        }

        public void Dispose()
        {
            Laguna.Fuel.FuelLibraryQueryRespondedEvent -= FuelAdapter_FuelLibraryQueryRespondedEvent;
        }

        /// <summary>
        /// Subscribe to eul library query responses as we react to them on our HTTP thread context
        /// </summary>
        void FuelAdapter_FuelLibraryQueryRespondedEvent(object sender, FuelLibraryQueryResponseArgs e)
        {
            // Runs on whatever thread raised the response; an affirmative answer without a product
            // id throws ArgumentException back to that raiser.
            HandleLibraryQueryResponse(e.Type, e.ProdIdContext, e.QueryResponseAffirmative);
        }
        #endregion // Constructor/Dispose

        #region Methods

        /// <summary>
        /// Clears our local state and signals Fuel to clear it's state, to prepare for a new login
        /// </summary>
        public void Clear()
        {
            // Empties the local map and the entitlements database but leaves process watchers and
            // the last-refresh time alone. Because throttling only applies while _allGames is
            // non-empty, the first refresh after Clear always runs.
            _allGames.Clear();
            _libraryPlugin.ClearEntitlementsDb();
        }

        public void AttachToHub(IMessengerHub hub)
        {
            _hub = hub;
            // Sync-goods failures are only logged with their retry details; nothing is raised to
            // the UI.
            _hub.Subscribe<SyncGoodsFailureMessage>(msg =>
            {
                Logger.Warn($"Sync goods op failure: willRetry:'{msg.WillRetry}', nextRetry:'{msg.NextRetry}'");
                return;
            });
        }

        /// <summary>
        /// Get current game state info objects that describe installed/runnable/installable state
        /// </summary>
        /// <returns></returns>
        public GameStateInfo[] GetGames()
        {
            // Returns a new array, so callers can enumerate it while a refresh swaps the
            // dictionary; Distinct drops state objects that equal one another.
            return _allGames.Values.Distinct().ToArray();
        }

        /// <summary>
        /// Get game states, wrapped in Radium specific install state wrappers
        /// </summary>
        /// <returns></returns>
        public FuelGameInfo[] GetGameInfos()
        {
            return GetGames().Convert((g) => new FuelGameInfo(g)).ToArray();
        }

        /// <summary>
        /// Determines if the library update process wants us to block updating the Radium application until
        /// updates are completed.
        /// </summary>
        public bool WantBlockUpdate => _installationInProgressForId != null;

        /// <summary>
        /// Set the library state (e.g. idle/refreshing/installing/updating)
        /// and context that describes what it is refreshing/updating/installing.
        /// </summary>
        public void SetLibraryState(FuelLibraryState state, string context)
        {
            // Stores both values before raising LibraryStateChanged synchronously on the caller's
            // thread, so handlers that read State or StateContext see the new values.
            State = state;
            StateContext = context;
            LibraryStateChanged?.Invoke(this, new LibraryStateChangedEventArgs
            {
                State = State, 
                StateContext = StateContext, 
            });
        }

        /// <summary>
        ///  Refresh the complete games list
        ///  This call runs incrementally, subsequent calls may result in no-ops and returns
        ///  True if the refresh was scheduled/accepted, false if denied.
        /// </summary>
        public async Task<bool> DoLibraryRefreshAsync(ProductId[] optionalFilterId = null, 
            ELibraryRefreshType refreshType = ELibraryRefreshType.Full,
            bool throttleFullRefreshByTimeInterval = false)
        {
            // Comma-joins the filter ids for the log; with no filter, the placeholder is empty.
            Logger.Info($"Refreshing library (filter:'{optionalFilterId?.Select((p) => p.ToString()).Aggregate((p,p2) => p = p + "," + p2) ?? null}', type:'{refreshType}')");
            // Full refreshes are only throttled when the caller asks for it
            if (throttleFullRefreshByTimeInterval && (
                    refreshType == ELibraryRefreshType.Full &&
                    optionalFilterId == null &&
                    _allGames.Count > 0))
            {
                // Worked case: a full refresh at t=0 and an opted-in request at t=45s gives 45 <
                // 60, so the request is skipped and returns false; at t=61s it proceeds. A
                // filtered, quick or first-ever request never reaches this check.
                var timeSinceLastRefresh = DateTime.UtcNow - _lastFullRefresh;
                if (timeSinceLastRefresh < _minTimeBetweenFullRefresh)
                {
                    Logger.Info($"Skipping requested refresh, time elapsed '{timeSinceLastRefresh.TotalSeconds} sec' < '{_minTimeBetweenFullRefresh.TotalSeconds} sec'");
                    return await TaskEx.FromResult(false);
                }
            }
            // Only an unfiltered full refresh stamps the time, and it does so before joining or
            // starting a task.
            if (refreshType == ELibraryRefreshType.Full && optionalFilterId == null)
            {
                _lastFullRefresh = DateTime.UtcNow;
            }

            // Routines call this function simply waiting upon the completion of an in progress update are multiplexed here.
            Task<bool> waitingOnExistingRefresh = null;
            // Snapshots the in-flight task under the lock; the waiting itself happens outside the
            // lock.
            lock (_libraryRefreshTaskLock)
            {
                waitingOnExistingRefresh = _libraryRefreshTask;
            }
            if (waitingOnExistingRefresh != null)
            {
                // Joins the in-flight refresh by polling every 100 ms on a pool thread until it
                // completes or the shared field no longer points to it, then returns its result. A
                // request of any type or filter that arrives during a refresh gets that refresh's
                // result instead of running its own.
                return await TaskEx.TryRun(() =>
                {
                    while (waitingOnExistingRefresh == _libraryRefreshTask && !waitingOnExistingRefresh.IsCompleted)
                    {
                        Thread.Sleep(100);
                    }
                    return waitingOnExistingRefresh.Result;
                });
            }

            // New requests will result in a new call to fuel
            Task<bool> startedRefresh;
            lock (_libraryRefreshTaskLock)
            {
                Logger.Info($"Fuel - Starting library refresh ({refreshType})");
                // The second argument skips the login-token check for Quick refreshes, so only the
                // other refresh types can fail early on tokens. LibraryRefreshStarted is raised
                // inside the callback, after that check passes.
                startedRefresh = _libraryRefreshTask = FuelCallAsync(async () =>
                {
                    // This assumes the refresh will go forward, let the UI know
                    LibraryRefreshStarted?.Invoke(this, refreshType);
                    var response = await _libraryPlugin.TryRefreshGamesListAsync(refreshType, optionalFilterId);
                    // A null response is the only failure reported here; it raises SyncFailure and
                    // leaves _allGames unchanged.
                    if (response == null)
                    {
                        Logger.Error("Library refresh failed");
                        RaiseLibraryGeneralError(FuelLibraryGeneralErrorType.SyncFailure);
                        return false;
                    }
                    HandleRefreshResponse(response);
                    return true;
                }, refreshType != ELibraryRefreshType.Quick);
                // Clears the shared field under the lock once the refresh ends, unless a later
                // refresh has taken it, so the next call starts a fresh refresh; joining callers
                // also stop polling when they see this change.
                _libraryRefreshTask.ContinueWith(t =>
                {
                    lock (_libraryRefreshTaskLock)
                    {
                        if (_libraryRefreshTask == startedRefresh)
                            _libraryRefreshTask = null;
                    }
                    return t.Result;
                });
            }
            // Exceptions are handled inside FuelCallAsync, so a failed refresh usually ends as
            // false rather than as a throw.
            return await startedRefresh;
        }

        /// <summary>
        /// Tries to launch the specified product.
        /// If update or install needed, returns false and launch results are sent through events.
        /// </summary>
        /// <param name="pid"></param>
        public async Task<bool> TryLaunchProduct(ProductId pid)
        {
            Logger.Info($"Launching product '{pid}'");
            var installedGame = tryRetrieveInstallInfo(pid);
            var success = true;
            if (installedGame == null)
            {
                Logger.Warn($"Product '{pid}' is not installed");
                success = false;
            }
            else
            {
                success = await TryLaunchProduct(pid, installedGame);
            }
            if (!success)
            {
                Logger.Error($"Launch of pid '{pid}' failed");
            }
            // Raised for every launch attempt, success or not, with the time to launch measured at
            // this moment.
            Laguna.Fuel.RaiseFuelLibraryItemInvokeComplete(pid.Id, success, FuelLibraryInvokeType.Launch,
                FuelHelper.InvokeLaunchedApp, true, FuelHelper.Instance.TimeToLaunch(DateTime.UtcNow));
            return success;
        }

        /// <summary>
        /// Gets the running state of a product from its process watcher
        /// </summary>
        public bool IsRunning(ProductId pid)
        {
            // False when no watcher was ever attached for the product, as well as when its process
            // is stopped.
            ProductRunState status;
            return _pidToProcessWatchers.TryGetValue(pid, out status) && status.IsRunning;
        }
        
        /// <summary>
        /// Creates shortcuts for the product
        /// </summary>
        public bool TryCreateShortcutsForProduct(ProductId pid, bool includeDesktop)
        {
            return _launcherPlugin.TryCreateShortcutsForProduct(pid, includeDesktop);
        }

        /// <summary>
        /// Clears the installed version of the product
        /// </summary>
        public void ClearInstalledVersion(ProductId pid)
        {
            _installedGamesPlugin.ClearInstalledVersion(pid);
        }
        /// <summary>
        /// Install the product
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        public async Task<bool> TryInstallProductAsync(ProductId pid)
        {
            Logger.Info($"Installing product '{pid}'");
            var installedGame = tryRetrieveInstallInfo(pid);
            var success = true;
            // Refuses only when the record says Installed; a missing record, or one marked not
            // installed, proceeds as a fresh install.
            if (installedGame?.Installed == true)
            {
                Logger.Warn($"Product '{pid}' ({installedGame.ProductTitle}) is already installed");
                success = false;
            }
            else
            {
                // Goes through FuelCallAsync for the token check and exception routing;
                // TryInstallOrUpdateProduct itself reports failures through install error events.
                success = await FuelCallAsync(async () => await TryInstallOrUpdateProduct(pid, false));
            }
            if (!success)
            {
                Logger.Error($"Install of pid '{pid}' failed");
            }
            return success;
        }

        /// <summary>
        /// FT uninstall
        /// </summary>
        /// <param name="pid"></param>
        public async Task<bool> TryUninstallProduct(ProductId pid)
        {
            Logger.Info($"Uninstall product '{pid}'");
            var installedGame = tryRetrieveInstallInfo(pid);
            var success = true;
            // Each failure path raises exactly one uninstall error: NotInstalled here,
            // Unsuccessful for a non-success exit code, and Exception when starting or waiting on
            // the helper throws.
            if (installedGame == null || !installedGame.Installed)
            {
                Logger.Warn($"Product '{pid}' is not installed");
                Laguna.Fuel.RaiseFuelLibraryUninstallError(new FuelLibraryUninstallErrorArgs
                {
                    ProductIdContext = pid.Id,
                    Type = FuelLibraryUninstallErrorType.NotInstalled
                });
                success = false;
            }
            else
            {
                // The remover helper receives the product id, the delete-installed-product mode
                // and the UI locale on its command line.
                var appDataRemoverArgs = new AppDataRemoverArgs
                {
                    Mode = AppDataRemoverArgs.Modes.GameSilent,
                    ProductId = pid.Id,
                    LanguageCode = Radium.Desktop.StartupSettings.Locale
                };

                try
                {
                    var proc = ProcessEx.Start(new ProcessStartInfo(UninstallerPath, appDataRemoverArgs.ArgsString));
                    // Blocks the current thread until the helper exits; the exit code is then read
                    // as an EUninstallResult.
                    proc.WaitForExit();
                    var result = (EUninstallResult)proc.ExitCode;
                    if (result != EUninstallResult.Success)
                    {
                        Logger.Warn($"Uninstaller completed with exit code: {result} ({proc.ExitCode})");
                        Laguna.Fuel.RaiseFuelLibraryUninstallError(new FuelLibraryUninstallErrorArgs
                        {
                            ProductIdContext = pid.Id,
                            Type = FuelLibraryUninstallErrorType.Unsuccessful
                        });
                        success = false;
                    }
                    // The quick refresh runs even after a non-success exit, so the UI reflects
                    // whatever the helper left on disk.
                    await DoLibraryRefreshAsync(new[] { pid }, ELibraryRefreshType.Quick);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Uninstaller hit an exception '{e.Message}'");
                    Laguna.Fuel.RaiseFuelLibraryUninstallError(new FuelLibraryUninstallErrorArgs
                    {
                        ProductIdContext = pid.Id,
                        Type = FuelLibraryUninstallErrorType.Exception
                    });
                    success = false;
                }
            }
            if (!success)
            {
                Logger.Error($"Uninstall of pid '{pid}' failed");
            }
            return success;
        }


        /// <summary>
        /// Explicitly called to update specific products
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        public async Task<bool> TryUpdateProduct(ProductId pid)
        {
            Logger.Info($"Updating product '{pid}'");
            bool success = true;
            // Checked outside FuelCallAsync, so an exception from the entitlement check propagates
            // to the caller, and no token check runs first.
            var entitled = await _launcherPlugin.CheckCachedEntitledAsync(pid);
            if (!entitled)
            {
                Logger.Warn($"Product '{pid}' is not entitled");
                return false;
            }
            var installInfo = tryRetrieveInstallInfo(pid);
            if (installInfo?.Installed != true)
            {
                Logger.Warn($"Product '{pid}' is not installed");
                success = false;
            }
            else if (_installedGamesPlugin?.IsUpToDate(pid).Result ?? true)
            {
                // Reached when IsUpToDate's blocking result is true, or when the installed-games
                // plugin is null, which counts as up to date.
                Logger.Warn($"Product '{pid}' is already up to date");
                success = false;
            }
            else
            {
                // Installed is known to be true here, so this always runs as an update.
                success = await FuelCallAsync(async () => await TryInstallOrUpdateProduct(pid, installInfo?.Installed ?? false));
            }
            if (!success)
            {
                Logger.Error($"Update of pid '{pid}' failed");
            }
            return success;
        }

        /// <summary>
        /// Allows controlled non-blocking invokation of a product installer based on expected view context
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="expectedViewInstallContext"></param>
        /// <param name="expectedViewRunContext"></param>
        public bool TryInvokeProduct(string pid, FuelGameInfo.GameInstallState expectedViewInstallContext, FuelGameInfo.GameRunningState expectedViewRunContext)
        {
            // Returns true as soon as the background task is started; the task's own result is
            // discarded, so every outcome reaches the UI through events. The view's expected
            // install state is acted on only when it matches what the library finds. A mismatch
            // forces a refresh and, except in the installed-and-current case, asks the user
            // through a query.
            TaskEx.TryRun(() =>
            {
                var prodId = new ProductId(pid);
                // Blocks the pool thread on the cached entitlement check; a product that is not
                // entitled gets a NotEntitled launch error.
                if (!_launcherPlugin.CheckCachedEntitledAsync(prodId).Result)
                {
                    Logger.Warn($"Product '{pid}' is not entitled");
                    RaiseLibraryLaunchError(FuelLibraryLaunchErrorType.NotEntitled, prodId);
                    return false;
                }

                var installInfo = tryRetrieveInstallInfo(prodId);
                if (installInfo?.Installed ?? false)
                {
                    // Wrapped in FuelCallAsync for the token check and exception routing; Result
                    // blocks the pool thread until the chosen action finishes.
                    return FuelCallAsync(() =>
                    {
                        if (_installedGamesPlugin != null && _installedGamesPlugin.IsUpToDate(prodId).Result)
                        {
                            if (expectedViewInstallContext != FuelGameInfo.GameInstallState.Installed)
                            {
                                // The view expected another state than up to date, force a full refresh
                                DoLibraryRefreshAsync();
                                return Task.FromResult(false);
                            }

                            // Installed, current and expected as installed: launch through the
                            // private overload, reusing the install record fetched above.
                            return TryLaunchProduct(prodId, installInfo);
                        }
                        else
                        {
                            if (expectedViewInstallContext == FuelGameInfo.GameInstallState.InstalledAndNeedsUpdate)
                            {
                                // expected update and we got one, do it
                                return FuelCallAsync(async () => await TryInstallOrUpdateProduct(prodId, true));
                            }

                            // Didn't expect an update, but we do need one, force full refresh
                            DoLibraryRefreshAsync();
                        }
                        // More information required, prompt user
                        RaiseLibraryQuery(FuelLibraryQueryType.ProductNeedsUpdate, prodId);
                        // Reached only when an update is needed but the view did not show one. The
                        // refresh above runs unawaited, and the user is asked whether to update; a
                        // yes returns through HandleLibraryQueryResponse.
                        return Task.FromResult(false);
                    }).Result;
                }
                else
                {
                    // Covers both a record marked not installed and no install record at all.
                    if (expectedViewInstallContext == FuelGameInfo.GameInstallState.NotInstalled)
                    {
                        // expected not installed, install it
                        return FuelCallAsync(async () => await TryInstallOrUpdateProduct(prodId, false)).Result;
                    }
                    // Game not installed when expected to be and we were expecting not an installation request
                    // More information required, prompt user
                    // quick refresh the library in this odd case, as we may have been wrongly wrong on the current state
                    DoLibraryRefreshAsync(new[] { prodId }, ELibraryRefreshType.Quick);
                    // If the user answers yes, HandleLibraryQueryResponse starts a fresh install.
                    RaiseLibraryQuery(FuelLibraryQueryType.ProductNotInstalled, prodId);
                }
                return false;
            });
            // True means only that the work was scheduled, never that it succeeded.
            return true;
        }

        #endregion // Methods

        #region Helpers

        /// <summary>
        /// Worked example: old keys {A,B} and new keys {B,C}, with B's state changed, give added
        /// {C}, removed {A} and modified {B}. C gets a process watcher if it has an install record
        /// and a launch config, and A's watcher is removed. response.Games is copied into a new
        /// dictionary, so later changes to the response do not reach _allGames.
        /// </summary>
        private void HandleRefreshResponse(GameInstallInstancesRefreshed response)
        {
            // Determine games entry, exited, modified
            // To determine exited, AND removed every game we have and then remove all those games from our list
            // This lets us fire events for each removed game and also grab the current set
            var oldGames = _allGames;
            _allGames = new Dictionary<ProductId, GameStateInfo>(response.Games);
            var addedGames = new Dictionary<ProductId, GameStateInfo>();
            // Watchers are attached only for games new to this refresh; TryAddProcessWatcher also
            // returns false if one already exists from a launch.
            foreach (var newGamePid in _allGames.Keys.Except(oldGames.Keys))
            {
                addedGames[newGamePid] = _allGames[newGamePid];
                var installInfo = _installedGamesPlugin?.Get(newGamePid);
                if (installInfo != null)
                {
                    var launchConfig = _launchConfigPlugin?.GetLaunchConfig(installInfo.InstallDirectory, "fuel.json");
                    if (launchConfig != null)
                    {
                        TryAddProcessWatcher(newGamePid, installInfo.InstallDirectory, launchConfig.Main.Command);
                    }
                }
            }
            var removedGames = new Dictionary<ProductId, GameStateInfo>();
            // Every removed game has its watcher dropped, so a game that leaves the list stops
            // being tracked as running.
            foreach (var oldGamePid in oldGames.Keys.Except(_allGames.Keys))
            {
                if (oldGames.ContainsKey(oldGamePid))
                {
                    removedGames[oldGamePid] = oldGames[oldGamePid];
                }
                TryRemoveProcessWatcher(oldGamePid);
            }
            var modifiedGames = new Dictionary<ProductId, GameStateInfo>();
            foreach (var intersectPid in _allGames.Keys.Intersect(oldGames.Keys))
            {
                // Kept only when present in both maps and not Equal, and reported with its new
                // state.
                if (!oldGames[intersectPid].Equals(_allGames[intersectPid]))
                {
                    modifiedGames[intersectPid] = _allGames[intersectPid];
                }
            }
            // Potential races, but unlikely and unlikely anything relies heavily on being accurate here
            // Dumping state, UI will have to account for anything, drama can ensue they're not accurate
            // but this is temporary
            Logger.Info($"[FuelRefresh] Added games: {String.Join(",", addedGames.Values.Select((g) => g.GameRef.Title))}");
            Logger.Info($"[FuelRefresh] Removed games: {String.Join(",", removedGames.Values.Select((g) => g.GameRef.Title))}");
            Logger.Info($"[FuelRefresh] Modified games: {String.Join(",", modifiedGames.Values.Select((g) => g.GameRef.Title))}");
            // Raised with a null sender; once the handlers return, the library state is reset to
            // Idle with an empty context.
            LibraryRefreshCompleted?.Invoke(null, new LibraryRefreshEventArgs
            {
                GamesRemoved = removedGames,
                GamesModified = modifiedGames,
                GamesAdded = addedGames
            });
            SetLibraryState(FuelLibraryState.Idle, "");
        }

        /// <summary>
        /// Returns false when the token check fails (skipped if wantEnsureLogin is false) or when
        /// HandleFuelException absorbs the exception; an exception it rethrows propagates to the
        /// caller. An AggregateException is replaced by its inner exception, rethrown with its
        /// original stack, so a NetworkOfflineException wrapped by a blocking Result still reaches
        /// the NetworkFailure branch.
        /// </summary>
        private async Task<bool> FuelCallAsync(Func<Task<bool>> func, bool wantEnsureLogin = true)
        {
            try
            {
                try
                {
                    if (wantEnsureLogin && !await TryEnsureValidFuelTokensAsync())
                    {
                        return false;
                    }
                    return await func();
                }
                // Task library will wrap up a fault in an aggregate exception, unwrap (for now)
                catch (AggregateException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
            catch (Exception fuelException)
            {
                HandleFuelException(fuelException);
            }
            return false;
        }

        /// <summary>
        /// Entitlement exceptions start an unawaited background full refresh and raise a
        /// NotEntitled install error. Auth exceptions re-run the token check and raise
        /// NetworkFailure if the tokens are still invalid. An offline exception raises
        /// NetworkFailure, and anything else is logged and rethrown to the caller of FuelCallAsync.
        /// </summary>
        private void HandleFuelException(Exception ex)
        {
            if (ex is DbEntitlementInvalidException)
            {
                var entitlementEx = (DbEntitlementInvalidException)ex;
                Logger.Warn(ex, $"DB Entitlement is invalid '{entitlementEx.ProdId}', '{entitlementEx.ProdInfo.ProductTitle}', resyncing with server");
                TaskEx.TryRun(() => this.DoLibraryRefreshAsync().Result);
                RaiseInstallError(FuelLibraryInstallErrorType.NotEntitled, entitlementEx.ProdId);
            }
            else if (ex is NotEntitledSdsException)
            {
                var sdsEx = (NotEntitledSdsException)ex;
                Logger.Warn(ex, $"SDS Entitlement is invalid '{sdsEx.EntitlementId}', resyncing with server");
                TaskEx.TryRun(() => DoLibraryRefreshAsync().Result);
                // This exception carries no product id, so the install error goes out with an
                // empty product context.
                RaiseInstallError(FuelLibraryInstallErrorType.NotEntitled, null);

            }
            else if (ex is InvalidTwitchAuthException)
            {
                if (ex is BadResponseStatusAuthException)
                {
                    Logger.Warn(ex, $"General auth error, http status:'{((BadResponseStatusAuthException)ex).StatusCode}'");
                }
                else
                {
                    Logger.Warn(ex, $"Auth error");
                }
                // Let fuel handle whether the access token was valid
                var tokenValid = false;
                try
                {
                    // Blocks on the same token check that FuelCallAsync uses; if the check itself
                    // throws, that exception leaves this handler and FuelCallAsync.
                    tokenValid = TryEnsureValidFuelTokensAsync().Result;
                }
                catch(Exception authEx)
                {
                    Logger.Error(authEx, "Auth error");
                    throw;
                }
                // Token is invalid
                if(!tokenValid)
                {
                    RaiseLibraryGeneralError(FuelLibraryGeneralErrorType.NetworkFailure);
                }
            }
            else if (ex is NetworkOfflineException)
            {
                // Can sometimes get unwrapped inner exceptions due to Task.Wait()
                // Log the inner exception when we only have a network exception to aid debugging.
                Logger.Error(ex.InnerException is HttpRequestException? ex.InnerException : ex, "Network appears offline");
                RaiseLibraryGeneralError(FuelLibraryGeneralErrorType.NetworkFailure);
            }
            else
            {
                Logger.Error(ex, $"Unhandled Fuel exception");
                throw ex;
            }
        }

        /// <summary>
        /// The one path for both installs and updates. It validates the id and busy state, checks
        /// that the game is listed and entitled, clears out stale installer processes, runs the
        /// helper and waits for it, decodes its exit code into UI events, quick-refreshes the
        /// product and, if the helper asked, launches it. The finally block always ends the
        /// blocking activity and returns the library to Idle.
        /// </summary>
        private async Task<bool> TryInstallOrUpdateProduct(ProductId pid, bool isUpdate)
        {
            if (string.IsNullOrEmpty(pid?.Id))
            {
                Logger.Error("Encountered a null/empty product id when installing", new { pid, isUpdate });
                RaiseInstallError(FuelLibraryInstallErrorType.Failed, pid);
                // Blocks until a full refresh completes before returning false.
                DoLibraryRefreshAsync().Wait();
                return false;
            }
            // A second request while one is running is rejected with Busy rather than queued. The
            // check takes the slot in the same step, so of two requests at once only one passes.
            if (Interlocked.CompareExchange(ref _installationInProgressForId, pid.Id, null) != null)
            {
                // A dirty flag or some other mechanic may be cleaner. This should only happen when users are rapidly
                // updating or installing or left the app sitting waiting for a message box. Simply prevent an operation 
                // from starting instead of queing an update that will currently go unnoticed after an install unless refreshed
                Logger.Warn("User attempted to install/update while install/update already occuring", new { _installationInProgressForId, pid });
                RaiseInstallError(FuelLibraryInstallErrorType.Busy, pid);
                return false;
            }

            var success = true;
            try
            {
                GameStateInfo gameState;
                // The product must be in the map from the last refresh; an unknown one is reported
                // as not entitled, and a full refresh runs in the background.
                if (!_allGames.TryGetValue(pid, out gameState))
                {
                    // Something bad happened, launching an attempted invalid product, game is not present
                    RaiseInstallError(FuelLibraryInstallErrorType.NotEntitled, pid);
                    // Update library state in the background
                    TaskEx.TryRun(() => DoLibraryRefreshAsync().Result);
                    return false;
                }
                // Falls back to a search of the installable games only when the stored state is
                // null.
                string title = gameState?.GameRef.Title ?? _libraryPlugin?.InstallableGames?.Find((Game g) => g.ProductId.Id == pid.Id)?.Title ?? null;

                // From here until the result is dispatched, WantBlockUpdate is true and launches
                // of this product are refused.
                _installationInProgressForId = pid.Id;
                LibraryUpdateBlockingActivity?.Invoke(this, new FuelLibraryUpdateBlockingActivityArgs
                {
                    ProductId = pid.Id,
                    Type = isUpdate ? FuelLibraryBlockingActivityType.Updating : FuelLibraryBlockingActivityType.Installing,
                });

                // Returning here still runs the finally block, which clears the in-progress id and
                // raises the None activity.
                var entitled = await _launcherPlugin.CheckCachedEntitledAsync(pid);
                if (!entitled)
                {
                    Logger.Warn($"Product '{pid}' is not entitled");
                    SetLibraryState(FuelLibraryState.Idle, title);
                    RaiseInstallError(FuelLibraryInstallErrorType.NotEntitled, pid);
                    return false;
                }

                Logger.Info($"Fuel {State.ToString()} request received for pid '{pid}' ({title})");

                // Ensure a fresh start, no stale installer procs
                ProcessEx[] existingLaunchers = ProcessEx.GetProcessesByName(Path.GetFileName(LauncherPath), ".");
                // Kills every local process with the installer's file name, then re-queries; any
                // survivors are only logged, and the install proceeds anyway.
                if (existingLaunchers?.Length > 0)
                {
                    Logger.Error($"Found {existingLaunchers.Length} existing launchers, killing");
                    foreach (ProcessEx p in existingLaunchers)
                    {
                        Logger.Error($"Killing proc {p.Id}");
                        p.Kill();
                    }
                    existingLaunchers = ProcessEx.GetProcessesByName(Path.GetFileName(LauncherPath), ".");
                    if (existingLaunchers?.Length > 0)
                    {
                        Logger.Error($"Launchers still running: {String.Join(",  ", existingLaunchers.Select((p) => p.ToString()))}");
                    }
                }

                // We're OK to try to install or update
                LauncherAppArgs.Modes mode = (isUpdate ? LauncherAppArgs.Modes.Modify : LauncherAppArgs.Modes.Install);
                // Modify mode for updates, Install otherwise; the helper also receives the UI
                // locale and the current Windows user's account name.
                LauncherAppArgs installerArgs = new LauncherAppArgs
                {
                    ProductId = pid.Id,
                    Mode = mode,
                    LanguageCode = Radium.Desktop.StartupSettings.Locale,
                    User = WindowsIdentity.GetCurrent().Name,
                };
                try
                {
                    // A failure to start, such as a refused elevation prompt, is raised directly
                    // as UacDenial or UnknownElevationFailure, and the method returns false.
                    _installerProc = ProcessEx.Start(new ProcessStartInfo(LauncherPath, installerArgs.ArgsString));
                }
                catch (Exception ex)
                {
                    if (IsUACDenial(ex))
                    {
                        LibraryInstallError?.Invoke(this, new FuelLibraryInstallErrorArgs
                        {
                            Type = FuelLibraryInstallErrorType.UacDenial,
                            ProductIdContext = pid.Id
                        });
                        Logger.Info($"UAC denied during fuel installer elevated launch");
                    }
                    else
                    {
                        LibraryInstallError?.Invoke(this, new FuelLibraryInstallErrorArgs
                        {
                            Type = FuelLibraryInstallErrorType.UnknownElevationFailure,
                            ProductIdContext = pid.Id
                        });
                        Logger.Error(ex, "Unknown error launching fuel installer during UAC elevated launch");
                    }
                    SetLibraryState(FuelLibraryState.Idle, "");
                    return false;
                }
                
                // Blocks with no timeout until the helper exits.
                _installerProc.WaitForExit();
                // Must run before _installerProc is cleared, because the dispatcher reads its
                // ExitCode for logging.
                var dispatchResults = await DispatchInstallUpdateResultToUiAsync(pid, _installerProc.ExitCode, mode);

                // Cleared before the quick refresh and any relaunch, so TryLaunchProduct does not
                // refuse this same product as still installing.
                _installationInProgressForId = null;
                _installerProc = null;

                success = dispatchResults.Success;
                var wantsLaunch = dispatchResults.WantsLaunch;

                SetLibraryState(FuelLibraryState.Idle, "");

                // Assume state change, quick refresh
                await DoLibraryRefreshAsync(new[] { pid }, ELibraryRefreshType.Quick);

                // Set only for SuccessLaunchGame; the public launch path reports its own result,
                // and success here is not changed by it.
                if (wantsLaunch)
                {
                   await TryLaunchProduct(pid);
                }
            }
            catch (Exception ex)
            {
                // Exceptions here are logged and turned into false; they do not go through
                // HandleFuelException.
                Logger.Error(ex, "Failed to install or update");
                success = false;
            }
            finally
            {
                LibraryUpdateBlockingActivity?.Invoke(this, new FuelLibraryUpdateBlockingActivityArgs
                {
                    ProductId = pid.Id,
                    Type = FuelLibraryBlockingActivityType.None
                });
                _installationInProgressForId = null;
                // Kills the helper only if the method left while it was still running.
                if (_installerProc?.HasExited == false)
                {
                    _installerProc?.Kill();
                }
                _installerProc = null;
                SetLibraryState(FuelLibraryState.Idle, "");
            }
            return success;
        }

        /// <summary>
        /// Fuel manages its own device and token state, but, still make a best effort to prevent a rude response
        /// of a Fuel login from telling a user, "Hey, please log in again!", when it's just Radium and Fuel being
        /// out of sync.
        /// </summary>
        private async Task<bool> TryEnsureValidFuelTokensAsync()
        {
            // Fuel plugin assumes a login prior to any library requests being made. But the user could 
            // have logged out or expired, attempt to recover from that and raise an error otherwise
            if (!_loginPlugin.IsLoggedIn())
            {
                // Makes one refresh attempt when the login plugin reports logged out; its result
                // is not checked here because the login state is re-read below.
                await FuelTokenManager.Instance.TryRefreshTokenAsync();
            }
            // Quick sanity
            if (_loginPlugin.IsLoggedIn() && _loginPlugin.IsAccessTokenExpired())
            {
                // Logged in with an expired access token: hand the failure to the login plugin,
                // then re-check below.
                _loginPlugin.HandleAccessTokenFailure(true);
            }
            if (!_loginPlugin.IsLoggedIn() || _loginPlugin.IsAccessTokenExpired())
            {
                // Fails when the recovery steps still leave the user logged out or holding an
                // expired token.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pairs whether the install or update succeeded with whether the helper asked for the game
        /// to be launched.
        /// </summary>
        private class DispatchInstallUpdateResults
        {
            public bool Success { get; set; }
            public bool WantsLaunch { get; set; }
        }

        /// <summary>
        /// Returns results that indicate if the install/update was successful and if a launch is
        /// wanted by the user
        /// </summary>
        private async Task<DispatchInstallUpdateResults> DispatchInstallUpdateResultToUiAsync(ProductId pid, int exitCode, LauncherAppArgs.Modes mode)
        {
            var success = true;
            var wantsLaunch = false;
            ExitResult exitResult = ExitResult.TryDeduceFromExitCodeInt(exitCode);
            // Only installer/updater and redistributable results are accepted; an undecodable code
            // or any other result type is logged and returns failure without raising an install
            // error.
            if (exitResult == null ||
                ((exitResult.Type != ExitResult.EResultType.InstallerUpdaterResult) && (exitResult.Type != ExitResult.EResultType.RedistInstallResult)))
            {
                Logger.Error($"Invalid exit result received, code: {_installerProc.ExitCode}, {exitResult?.Type}");
                success = false;
            }
            else
            {
                Logger.Info($"Exit result received, code: {_installerProc.ExitCode}, {exitResult.Type}");
                // Redistributable results: token failures try a refresh, and the error is reported
                // as recoverable only if both the refresh and the following token check succeed;
                // the attempt still counts as a failure.
                if (exitResult.Type == ExitResult.EResultType.RedistInstallResult)
                {
                    var appResult = exitResult.AppResult;
                    switch (appResult)
                    {
                        case EAppResult.Success:
                            success = true;
                            break;
                        case EAppResult.Exception:
                        case EAppResult.Canceled:
                        case EAppResult.Timeout:
                        case EAppResult.Network_Unavailable:
                            RaiseInstallError(FuelLibraryInstallErrorType.Failed, pid);
                            success = false;
                            break;
                        case EAppResult.NoToken:
                        case EAppResult.BadOrExpiredToken:
                            // Short-circuits, so the token check runs only when the refresh
                            // returned true.
                            if (await FuelTokenManager.Instance.TryRefreshTokenAsync() && await TryEnsureValidFuelTokensAsync())
                            {
                                RaiseInstallError(FuelLibraryInstallErrorType.TokenRecoverableFailure, pid);
                            }
                            else
                            {
                                RaiseInstallError(FuelLibraryInstallErrorType.TokenUnrecoverableFailure, pid);
                            }
                            success = false;
                            break;
                        default:
                            Logger.Error($"Unhandled EAppResult exitResult type '{appResult}'");
                            RaiseInstallError(FuelLibraryInstallErrorType.Failed, pid);
                            success = false;
                            break;
                    }
                }
                else
                {
                    // Installer results map one-to-one onto install error types; only Success and
                    // SuccessLaunchGame succeed, and only SuccessLaunchGame asks for a launch.
                    var productResult = exitResult.InstallUpdateProductResult;
                    switch (productResult)
                    {
                        case EInstallUpdateProductResult.Success:
                            success = true;
                            break;
                        case EInstallUpdateProductResult.SuccessLaunchGame:
                            success = true;
                            wantsLaunch = true;
                            break;
                        case EInstallUpdateProductResult.Canceled:
                            // idk, weird lag, if the user doesn't cancel immediately
                            // this will cause still be present until next refresh
                            // and a user could attempt to launch the game when prompting to install
                            // who knows
                            if (mode == LauncherAppArgs.Modes.Install)
                            {
                                // Only a cancelled first install has its files moved aside; a
                                // cancelled update keeps the existing install.
                                RemoveFilesFromPartialInstall(pid);
                            }
                            RaiseInstallError(FuelLibraryInstallErrorType.Cancelled, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.Failed:
                            RaiseInstallError(FuelLibraryInstallErrorType.Failed, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.Busy:
                            RaiseInstallError(FuelLibraryInstallErrorType.Busy, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.NotEntitled:
                            RaiseInstallError(FuelLibraryInstallErrorType.NotEntitled, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.FailedHook:
                            RaiseInstallError(FuelLibraryInstallErrorType.PostInstallFailure, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.ConfigFileMissing:
                            RaiseInstallError(FuelLibraryInstallErrorType.ConfigFileMissing, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.DownloadFailed:
                            RaiseInstallError(FuelLibraryInstallErrorType.DownloadFailure, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.FailedToDownloadManifest:
                            RaiseInstallError(FuelLibraryInstallErrorType.VersionManifestDownloadFailed, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.NotEnoughDiskSpace:
                            RaiseInstallError(FuelLibraryInstallErrorType.NotEnoughDiskSpace, pid);
                            success = false;
                            break;
                        case EInstallUpdateProductResult.UserIsNotAdmin:
                            RaiseInstallError(FuelLibraryInstallErrorType.UserIsNotAdmin, pid);
                            success = false;
                            break;
                        default:
                            Logger.Error($"Unhandled EInstallUpdateProductResult exitResult type '{productResult}'");
                            RaiseInstallError(FuelLibraryInstallErrorType.Failed, pid);
                            success = false;
                            break;
                    }
                }
            }
            return new DispatchInstallUpdateResults
            {
                Success = success,
                WantsLaunch = wantsLaunch
            };
        }

        /// <summary>
        /// Tries to determine if the exception occurred due to UAC denial
        /// </summary>
        private bool IsUACDenial(Exception ex)
        {
            Win32Exception win32Exception = ex as Win32Exception;
            // Starting the helper throws a Win32Exception with this native code when the user
            // declines the elevation prompt; any other exception is treated as an unknown
            // elevation failure.
            return win32Exception != null && win32Exception.NativeErrorCode == 1223; // ERROR_CANCELLED
        }

        /// <summary>
        /// Launch a valid, installed product
        /// </summary>
        private async Task<bool> TryLaunchProduct(ProductId pid, GameInstallInfo installedGame)
        {
            // Radium overlay events will toggle running state and state context
            string gameTitle = Instance.GetGameInfos().FirstOrDefault((g) => g.ID == pid.Id)?.Title ?? "";

            // Refuses a launch while this product is installing or updating; a null pid also
            // matches when no install is running.
            if (_installationInProgressForId == pid?.Id)
            {
                Logger.Info($"Fuel launch request denied for pid '{pid}', state is '{State}'");
                FuelHelper.Instance.RaiseFuelLaunchStatusChanged(new FuelLaunchStatusChangedEventArgs(FuelLaunchStatus.CancelInstall, gameTitle));
                return false;
            }
            Logger.Info($"Fuel launch request received for pid '{pid}'");
            var dtStart = DateTime.UtcNow;

            // Looks up a launch configuration from a deluxe instance of the bootstrap config, this isn't strictly
            // what the bootstrap uses to launch, but, aligns with how we do updating routines and such as well as being simpler. 
            // Fuel is responsible for when defaults apply and how platform overrides apply.
            var launchConfig = _launchConfigPlugin?.GetLaunchConfig(installedGame?.InstallDirectory, "fuel.json");
            // A missing install record, or no launch config read from fuel.json in the install
            // directory, ends the launch with a CancelInstall status.
            if (installedGame == null || launchConfig == null)
            {
                FuelHelper.Instance.RaiseFuelLaunchStatusChanged(new FuelLaunchStatusChangedEventArgs(FuelLaunchStatus.CancelInstall, gameTitle));
                return false;
            }

            // The watcher is attached before launching so the process start is seen; this is a
            // no-op if the product already has one.
            TryAddProcessWatcher(pid, installedGame.InstallDirectory, launchConfig.Main.Command);
            ELaunchProductResult result = await _launcherPlugin.LaunchProduct(pid, new string[0], false, true, null);
            // An out-of-date product is updated instead of launched, and the update's result is
            // returned.
            if (result == ELaunchProductResult.ProductOutOfDate)
            {
                // This result get naced by the routine above and would be to deduced from a failed launch.
                // This may not be wanted, but we have it here currently, so force an update.
                FuelHelper.Instance.RaiseFuelLaunchStatusChanged(new FuelLaunchStatusChangedEventArgs(FuelLaunchStatus.CancelInstall, gameTitle));
                return await TryInstallOrUpdateProduct(pid, true);
            }
            // Opted to let the UI state get immediately updated here, even given graphics lag the MCP is the authority and will update the
            // running state making the indicator disappear. </lies>
            var success = await DispatchResultToUiAsync(pid, result);
            // Holds the thread until at least 2 s after the request, polling every 50 ms: a result
            // that arrives after 0.3 s waits about 1.7 s more. The state then returns to Idle only
            // if StateContext still names this game, so a context set meanwhile for another
            // product is kept.
            while (true)
            {
                if (Math.Abs((DateTime.UtcNow - dtStart).TotalSeconds) >= 2)
                {
                    if (StateContext == installedGame.ProductTitle)
                    {
                        SetLibraryState(FuelLibraryState.Idle, "");
                    }
                    break;
                }
                System.Threading.Thread.Sleep(50);
            }
            // LaunchComplete is raised whether or not the launch succeeded.
            FuelHelper.Instance.RaiseFuelLaunchStatusChanged(new FuelLaunchStatusChangedEventArgs(FuelLaunchStatus.LaunchComplete, gameTitle));
            return success;
        }

        #region Process Watcher Management

        /// <summary>
        /// Removes the product's watcher from both the map and the process manager; returns false
        /// when the product had none.
        /// </summary>
        private bool TryRemoveProcessWatcher(ProductId pid)
        {
            ProductRunState prvStatus;
            if(_pidToProcessWatchers.TryGetValue(pid, out prvStatus))
            {
                _pidToProcessWatchers.Remove(pid);
                ProcessManager.Instance.Remove(prvStatus.Watcher);
                return true;
            }
            return false;
        }

        /// <summary>
        /// IsRunning is flipped by the watcher's Started and Stopped callbacks; LastCheckUtc is set
        /// only when the entry is created.
        /// </summary>
        private class ProductRunState
        {
            public bool IsRunning { get; set; }
            public DateTime LastCheckUtc { get; set; } = DateTime.UtcNow;
            public ProcessWatcher Watcher { get; set; }
        }
        /// <summary>
        /// Watches the absolute path of the launch command: directory C:\Lib\X with command
        /// bin\game.exe gives C:\Lib\X\bin\game.exe, and game.exe is registered with ProcessConfig.
        /// Each start or stop flips IsRunning and starts a background quick refresh of the product,
        /// so the UI picks up the running state.
        /// </summary>
        private bool TryAddProcessWatcher(ProductId pid, string directory, string command)
        {
            if (_pidToProcessWatchers.ContainsKey(pid))
            {
                return false;
            }
            var exeName = Path.GetFileName(command);
            var absPath = Path.Combine(directory, command);
            ProcessConfig.AddRuntime(exeName, false);
            var newWatcher = new SingleProcessWatcher(absPath);
            newWatcher.Started += (peArgs) =>
            {
                _pidToProcessWatchers[pid].IsRunning = true;
                TaskEx.TryRun(() =>
                {
                    return DoLibraryRefreshAsync(new[] { pid }, ELibraryRefreshType.Quick).Result;
                });
            };
            newWatcher.Stopped += (peArgs) =>
            {
                _pidToProcessWatchers[pid].IsRunning = false;
                TaskEx.TryRun(() =>
                {
                    return DoLibraryRefreshAsync(new[] { pid }, ELibraryRefreshType.Quick).Result;
                });
            };
            // Added to the map before the process manager starts watching, so the callbacks find
            // the entry.
            _pidToProcessWatchers.Add(pid, new ProductRunState
            {
                LastCheckUtc = DateTime.UtcNow,
                IsRunning = false,
                Watcher = newWatcher
            });
            ProcessManager.Instance.Add(newWatcher);
            return true;
        }
        #endregion
        #region Cleanup

        /// <summary>
        /// For every library root holding a folder named after the product, moves that folder into
        /// _deleteMe under the same root, as a move cannot cross drives, as id_0, id_1 or id_2,
        /// whichever name is free first. Each
        /// root has its own try block, so a failed move is logged and the other roots are still
        /// handled. Deletion of _deleteMe then starts in the background.
        /// </summary>
        private void RemoveFilesFromPartialInstall(ProductId pid)
        {
            var roots = _osDriver.GetAllLibraryRoots();
            Array.ForEach(roots, (root) =>
            {
                try
                {
                    var itemRoot = Path.Combine(root, pid.Id);
                    var wasMoved = false;
                    if (Directory.Exists(itemRoot))
                    {
                        Logger.Info($"Moving partial install of {pid.Id} from {root} to {DeleteMePath}");
                        // No-op when the folder already exists.
                        Directory.CreateDirectory(Path.Combine(root, DeleteMePath));
                        for (int i = 0; i < MaxDeleteRenameRetries; ++i)
                        {
                            if (!Directory.Exists(Path.Combine(root, DeleteMePath, $"{pid.Id}_{i}")))
                            {
                                Directory.Move(itemRoot, Path.Combine(root, DeleteMePath, $"{pid.Id}_{i}"));
                                wasMoved = true;
                                break;
                            }
                        }
                        if(!wasMoved)
                        {
                            Logger.Error($"Failed to move partial install of {pid.Id} to {DeleteMePath}. Max copies reached.");
                        }

                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Error moving partial installation to {DeleteMePath} for {pid.Id}");
                }
            });

            RemoveDeleteMe();
        }

        /// <summary>
        /// Returns immediately. On a pool thread, each root's _deleteMe folder is deleted
        /// recursively under RemovalLock, and a failure on one root is logged without stopping the
        /// rest.
        /// </summary>
        public void RemoveDeleteMe()
        {
            TaskEx.TryRun(() =>
            {
                var roots = _osDriver.GetAllLibraryRoots();
                Array.ForEach(roots, (root) =>
                {
                    var removeRoot = Path.Combine(root, DeleteMePath);
                    if (Directory.Exists(removeRoot))
                    {
                        Logger.Info($"Removing {DeleteMePath} in {root}");
                        lock(RemovalLock)
                        {
                            try
                            {
                                Directory.Delete(removeRoot, true);
                            }
                            catch(Exception ex)
                            {
                                Logger.Error(ex, $"Error removing {DeleteMePath} in {root}");
                            }
                        }
                    }
                });
            });
        }
        #endregion // Cleanup

        #endregion // Helpers
    }
}
