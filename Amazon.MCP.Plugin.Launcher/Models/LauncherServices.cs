/*
 * Runs install/update and launch requests for entitled games and reports each outcome through log
 * entries, messenger messages and metrics. Both InstallOrUpdateProduct and LaunchProduct keep the
 * machine awake and listen for cancel messages while they run. Each first refreshes the library to
 * confirm the entitlement, then works in stages that check for cancellation between steps. Each
 * finishes through one of two completion helpers, which clear the shared IsBusy flag and publish
 * the result. The IsBusy flag lets only one install, update or launch run at a time in this
 * instance; a second caller gets Busy straight away.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Common.Resources;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.Plugin.Entitlement.Models;
using Amazon.MCP.Plugin.Launcher.Messages;
using Equ;
using Serilog;

namespace Amazon.MCP.Plugin.Launcher.Models
{
    public class LauncherServices : ILauncherServices
    {
        /// <summary>
        /// Retry wait schedule handed unchanged to the download plugin's retry call in
        /// tryInstallOrUpdateGame; its six entries are read only there.
        /// </summary>
        private static readonly int[] DownloadRetryWait = new int[] { 3, 5, 8, 13, 19, 30 };

        private readonly ITwitchLoginPlugin _twitchPlugin;

        /// <summary>
        /// Shared guard for both long-running operations: set after the busy check in
        /// InstallOrUpdateProduct and LaunchProduct, and cleared by the completion helpers unless
        /// they are told not to, or when a step throws. The check and the set are one step under
        /// _busyLock, so of two requests at once only one goes on.
        /// </summary>
        public bool IsBusy { get; set; }
        private readonly object _busyLock = new object();

        /// <summary>Sets IsBusy and returns true, or returns false when it was already set.</summary>
        private bool TryTakeBusy()
        {
            lock (_busyLock)
            {
                if (IsBusy)
                    return false;
                IsBusy = true;
                return true;
            }
        }

        private readonly ILibraryPlugin _library;
        private readonly IAppConfigPlugin _appConfig;
        private readonly IMessengerHub _msg;
        private readonly IMetricsPlugin _metrics;
        private readonly IDownloadPlugin _downloadPlugin;
        private readonly IEntitlementPlugin _entitlementPlugin;
        private readonly IEntitlementsDatabase _entitlementDb;
        private readonly IProcessLauncher _processLauncher;
        private readonly ILaunchConfigProvider _launchConfig;
        private readonly IShortcutManager _shortcutManager;
        private readonly IOSServicesDriver _osServicesDriver;
        private readonly IClock _clock;
        private readonly ITwitchUserStoragePlugin _twitchUserStoragePlugin;
        private readonly IUninstallPlugin _uninstall;

        public LauncherServices(IAppConfigPlugin appConfig, IMessengerHub hub, IMetricsPlugin metrics, IEntitlementPlugin entitlementPlugin, IEntitlementsDatabase entitlementDb, IDownloadPlugin downloadPlugin, ILibraryPlugin library, IProcessLauncher processLauncher, ITwitchLoginPlugin twitchPlugin, ILaunchConfigProvider launchConfig, IShortcutManager shortcutManager, IClock clock, ITwitchUserStoragePlugin twitchUserStoragePlugin, IOSServicesDriver osServicesDriver, IUninstallPlugin uninstall)
        {
            _appConfig = appConfig;
            _msg = hub;
            _metrics = metrics;
            _library = library;
            _downloadPlugin = downloadPlugin;
            _entitlementPlugin = entitlementPlugin;
            _entitlementDb = entitlementDb;
            _processLauncher = processLauncher;
            this._twitchPlugin = twitchPlugin;
            _launchConfig = launchConfig;
            _shortcutManager = shortcutManager;
            _clock = clock;
            _twitchUserStoragePlugin = twitchUserStoragePlugin;
            _osServicesDriver = osServicesDriver;
            _uninstall = uninstall;
        }

        /// <summary>
        /// Blocks until the library has refreshed its entitled games list, so the lookup that
        /// follows reflects the latest entitlements; returns null when the product is not entitled,
        /// which callers treat as an entitlement failure.
        /// </summary>
        internal Game ValidateEntitlement(ProductId productId)
        {
            // update the library first
            _library.UpdateEntitledGamesList().Wait();

            return _library.GetGame(productId);
        }

        /// <summary>
        /// Returns false, with a warning, at the first missing piece: no library game, no
        /// entitlement database entry, or no install info. Otherwise it asks the shortcut manager
        /// to create the shortcuts, publishes MsgShortcutsCreated and returns true.
        /// </summary>
        public bool TryCreateShortcutsForProduct(ProductId pid, bool includeDesktop)
        {
            if (_library.GetGame(pid) == null)
            {
                Log.Warning($"[LCH] Couldn't create shortcuts for entitlement id '{pid}' (no game found)");
                return false;
            }

            Log.Information($"[LCH] MsgCreateShortcutsUIEvent [{pid} {includeDesktop}]");

            var productInfo = _entitlementDb.Get(pid);
            if (productInfo == null)
            {
                Log.Warning($"[LCH] Couldn't create shortcuts for entitlement id '{pid}' (no product info)");
                return false;
            }

            // Install info is looked up by the ProductId stored in the entitlement record, not by
            // the pid argument.
            var installInfo = _library.GetGameInstallInfo(productInfo.ProductId);
            if (installInfo == null)
            {
                Log.Warning($"[LCH] Couldn't create shortcuts for entitlement id '{pid}' (no install info)");
                return false;
            }

            // The shortcut manager's own result is not checked, so once the three lookups succeed
            // the method always publishes and returns true.
            _shortcutManager.TryCreateShortcuts(productInfo, installInfo, includeDesktop);
            _msg.Publish(new MsgShortcutsCreated(this, pid));

            return true;
        }

        /// <summary>
        /// Performs download/install. 
        /// Runs on background thread.
        /// </summary>
        internal async Task<EInstallUpdateProductResult> tryInstallOrUpdateGame(ProductId productId, GameInstallInfo installInfo, CancellationToken cancelToken)
        {
            // Starts at Success and is changed only by download failures, install failures or the
            // catch blocks below, so a run that meets none of these returns Success.
            var result = EInstallUpdateProductResult.Success;

            // Download Game Files
            Log.Information($"[LCH] Starting game files download for game '{productId.Id}'");

            try
            {
                // A game that is not in the library stops the run before any download, with
                // InvalidEntitlement.
                var game = _library.GetGame(productId);
                if (game == null)
                {
                    Log.Error($"[LCH] Game not entitled '{productId}'");
                    return EInstallUpdateProductResult.InvalidEntitlement;
                }

                // The download plugin handles the retries with the wait schedule and the manifest
                // data already held in installInfo; cancelToken is passed through so a cancel can
                // stop it part way.
                var dlResult =
                    await
                        _downloadPlugin.DownloadProductWithRetryASync(productId, game.EntitlementId, installInfo.InstallDirectory, DownloadRetryWait,
                            installInfo.ManifestData, cancelToken);

                // Every failure case sets its own result and then jumps to the Success case, so
                // all outcomes share the single logging and install block there. An unknown result
                // is logged and sent to the Error case, which turns it into DownloadFailed before
                // it reaches the same block.
                switch (dlResult.Result)
                {
                    case EDownloadJobResult.Canceled:
                        result = EInstallUpdateProductResult.Canceled;
                        goto case EDownloadJobResult.Success;

                    case EDownloadJobResult.NoOverwritePermissions:
                        result = EInstallUpdateProductResult.NoPermissions;
                        goto case EDownloadJobResult.Success;

                    case EDownloadJobResult.Error:
                    case EDownloadJobResult.NoManifestFound:
                    case EDownloadJobResult.NoManifestServerUrlFound:
                        result = EInstallUpdateProductResult.DownloadFailed;
                        goto case EDownloadJobResult.Success;

                    case EDownloadJobResult.DiskIOError:
                        result = EInstallUpdateProductResult.DiskIOError;
                        goto case EDownloadJobResult.Success;

                    default:
                        Log.Error($"Unhandled EDownloadResult: '{dlResult}'");
                        goto case EDownloadJobResult.Error;

                    case EDownloadJobResult.Success:
                        // This block installs only when the result is still Success, the manifest
                        // came back, and the case is not a cancel. A Canceled result, or a cancel
                        // request that arrives after manifest data was returned, is only logged;
                        // for example, a cancel that arrives after a download that fully succeeded
                        // leaves result at Success, and the caller then sees its own cancelled
                        // state and reports Canceled. Any other failure, or a missing manifest, is
                        // logged as a download failure and nothing is installed.
                        if (result == EInstallUpdateProductResult.Canceled ||
                            (cancelToken.IsCancellationRequested && dlResult?.ManifestWithVersion?.ManifestData != null))
                        {
                            Log.Error(
                                $"[LCH] Game download cancelled for game '{productId.Id}', dlResult: {dlResult}, result: {result}");
                        }
                        else if (result != EInstallUpdateProductResult.Success || dlResult?.ManifestWithVersion == null)
                        {
                            Log.Error(
                                $"[LCH] Game download failed for game '{productId.Id}', dlResult: {dlResult}, result: {result}");
                        }
                        else
                        {
                            // Version, version name, manifest and title are copied into
                            // installInfo before InstallGame, so the library records what was
                            // actually downloaded.
                            installInfo.InstallVersion = dlResult.ManifestWithVersion.VersionId;
                            installInfo.InstallVersionName = dlResult.ManifestWithVersion.VersionName;
                            installInfo.ManifestData = dlResult.ManifestWithVersion.ManifestData;
                            installInfo.ProductTitle = game.Title;
                            // -- Start of Install --
                            var installStartTime = DateTime.Now;
                            Log.Information($"[LCH] Starting installation for entitlement '{productId}'");
                            // Install runs synchronously on the calling thread with the same
                            // token, so a cancel can also stop the file install step.
                            var installResult = _library.InstallGame(productId, installInfo, cancelToken);
                            // Only Success and Canceled are kept as they are; every other install
                            // result is turned into FileCopyFailed.
                            switch (installResult)
                            {
                                case EInstallUpdateProductResult.Canceled:
                                    result = EInstallUpdateProductResult.Canceled;
                                    break;
                                default:
                                    result = EInstallUpdateProductResult.FileCopyFailed;
                                    break;
                                case EInstallUpdateProductResult.Success:
                                    break;
                            }

                            Log.Information(
                                $"[LCH] Game installation completed in {DateTime.Now - installStartTime}, installResult:{installResult}, result: {result}");
                            if (result != EInstallUpdateProductResult.Success)
                            {
                                Log.Error(
                                    $"[LCH] Game installation failed for game '{productId.Id}', installResult:{installResult}, result: '{result}'");
                            }
                        }
                        break;
                }
            }
            catch (NotEntitledSdsException ex) // note: overriding result
            {
                // An entitlement rejection raised during the download replaces whatever result had
                // been set with InvalidEntitlement.
                Log.Error(ex, $"NotEntitledSdsException failure : {ex.EntitlementId}");
                result = EInstallUpdateProductResult.InvalidEntitlement;
            }
            catch (OperationCanceledException)
            {
                // Token-based cancellation that surfaces as an exception is reported as Canceled
                // rather than as an error.
                Log.Information($"[LCH] Game installation/update cancelled");
                result = EInstallUpdateProductResult.Canceled;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and mapped to InstallDirCreateFailed, whatever
                // step raised it.
                Log.Error($"[LCH] Game installation/update failed, Exception: {ex}");
                result = EInstallUpdateProductResult.InstallDirCreateFailed;
            }

            return result;
        }

        /// <summary>
        /// Answers from the local entitlement database and syncs only when the flag for that case
        /// asks for it. With the defaults, a cached product returns true with no sync, and a
        /// missing product triggers a full sync and a second lookup. Passing updateCacheOnHit true
        /// makes a cached product also resync, so it can turn false if the sync drops it.
        /// </summary>
        public async Task<bool> CheckCachedEntitledAsync(ProductId pid, bool updateCacheOnMiss = true, bool updateCacheOnHit = false)
        {
            bool entitled;
            bool updateCache;

            // try cache first
            if (_entitlementDb.Get(pid) != null)
            {
                updateCache = updateCacheOnHit;
                entitled = true;
            }
            else
            {
                updateCache = updateCacheOnMiss;
                entitled = false;
            }

            // After SyncGoods the cache is read again, so the answer is the one after the sync,
            // not the one from the first lookup.
            if (updateCache)
            {
                await _entitlementDb.SyncGoods(null);
                entitled = _entitlementDb.Get(pid) != null;
            }

            return entitled;
        }

        /// <summary>
        /// Check for whether a product is running
        /// </summary>
        /// <param name="productId"></param>
        /// <returns></returns>
        public bool IsRunning(ProductId productId)
        {
            // Each missing piece (install info, launch config, or its Main entry) is logged and
            // gives false, so false can mean "not running" or "could not check".
            var installInfo = _library.GetGameInstallInfo(productId);
            if (installInfo == null)
            {
                Log.Error($"[LaunchGame.IsRunning] Unable to get Install Inforamation for {productId}");
                return false;
            }

            var installDirectory = installInfo.InstallDirectory;
            // The launch config is read from the same file name that LaunchProduct uses, so both
            // methods resolve the same executable.
            var launchConfig = _launchConfig.GetLaunchConfig(installDirectory, "fuel.json");
            if (launchConfig == null)
            {
                Log.Error($"[LaunchGame.IsRunning] Unable to get Install Inforamation for {productId} from {installDirectory}");
                return false;
            }
            if (launchConfig.Main == null)
            {
                Log.Error($"[LaunchGame.IsRunning] {productId} in {installDirectory} has no Main!");
                return false;
            }

            // Main.Command is joined with the install directory; the running check is made against
            // this full path.
            var exeLocation = Path.Combine(installDirectory, launchConfig.Main.Command);
            // When the config carries the kill_if_suspended flag, suspended copies are killed
            // first and the process is checked again. The method then answers true only if a copy
            // is still running after that.
            if (_processLauncher.IsRunning(exeLocation))
            {
                // check for suspended processes
                if (launchConfig.Flags.Contains("kill_if_suspended"))
                {
                    bool found = _processLauncher.TryKillSuspendedProcesses(exeLocation);
                    Log.Information($"Killed any suspended threads '{exeLocation}', result '{found}'");

                    return _processLauncher.IsRunning(exeLocation);
                }

                // already running and need not check
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps an install/update result to a log level and a message. Only Success publishes
        /// MessageLaunchGameReady; Canceled and every failure publish
        /// MessageInstallUpdateProductFailed and differ only in log level. The result is returned
        /// unchanged so callers can return this call directly.
        /// </summary>
        private EInstallUpdateProductResult completeInstallUpdateProduct(ProductId productId, EInstallUpdateProductResult result, bool resetIsBusy = true)
        {
            // The Busy path passes false here, so a rejected call leaves the flag held by the
            // operation that is already running.
            if (resetIsBusy)
            {
                IsBusy = false;
            }

            var resultStr = $"InstallUpdate for {productId} result '{result}'";
            if (result == EInstallUpdateProductResult.Success)
            {
                Log.Information(resultStr);
                _msg.Publish(new MessageLaunchGameReady(this, productId));
            }
            else if (result == EInstallUpdateProductResult.Canceled)
            {
                Log.Warning(resultStr);
                _msg.Publish(new MessageInstallUpdateProductFailed(this, result, productId));
            }
            else
            {
                Log.Error(resultStr);
                _msg.Publish(new MessageInstallUpdateProductFailed(this, result, productId));
            }

            return result;
        }

        /// <summary>
        /// Records launch metrics and logs and publishes the result, then returns it unchanged. As
        /// in the install helper, resetIsBusy false is used only for the Busy rejection.
        /// </summary>
        private ELaunchProductResult completeLaunchProduct(ProductId productId, ELaunchProductResult result, bool resetIsBusy = true)
        {
            if (resetIsBusy)
            {
                IsBusy = false;
            }

            // Metrics
            switch (result)
            {
                // NeedsUpdate records a Failure value of 0 plus a counter named after the result.
                // Unlike Canceled, it still publishes MessageLaunchProductFailed below.
                case ELaunchProductResult.NeedsUpdate:
                    _metrics.AddValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Failure, 0);
                    _metrics.AddCounter(MetricStrings.SOURCE_LaunchGame, $"{result}");
                    break;

                case ELaunchProductResult.Canceled:
                    _metrics.AddValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Cancel, 1);
                    break;

                case ELaunchProductResult.Success:
                    // Do nothing
                    break;

                // Every other failure records a Failure value of 1 pivoted on the product id, a
                // counter named after the result, and an error log.
                default:
                    _metrics.AddValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Failure, 1, MetricStrings.PIVOT_ProductId, productId.Id);
                    _metrics.AddCounter(MetricStrings.SOURCE_LaunchGame, $"{result}");
                    Log.Error($"[LCH] LaunchProduct failed for {productId}: {result}");
                    break;
            }

            var resultStr = $"Launch for {productId} result '{result}'";
            // Only results other than Success and Canceled publish MessageLaunchProductFailed.
            if (result == ELaunchProductResult.Success)
            {
                Log.Information(resultStr);
            }
            else if (result == ELaunchProductResult.Canceled)
            {
                Log.Warning(resultStr);
            }
            else
            {
                Log.Error($"Launch for {productId} result '{result}'");
                _msg.Publish(new MessageLaunchProductFailed(this, result, productId));
            }

            return result;
        }

        /// <summary>
        /// Fetches the current published version for the product's entitlement and returns null on
        /// failure. The game lookup is not null-checked here; LaunchProduct calls this only after
        /// ValidateEntitlement has returned a game for the same product.
        /// </summary>
        private async Task<string> downloadCurrentGameVersion(ProductId productId)
        {
            var game = _library.GetGame(productId);
            var dtVersion = DateTime.UtcNow;
            Log.Information($"[LCH] Starting version download for '{productId}'");
            var version = await _entitlementPlugin.CurrentVersionForGameAsync(game.EntitlementId);
            Log.Information($"[LCH] Version download completed in {DateTime.UtcNow - dtVersion}, result: {version != null}");

            if (version == null)
            {
                Log.Error($"[LCH] Game version download failed for entitlement '{productId}'");
            }

            return version;
        }

        /// <summary>
        /// Do the actual installing
        /// </summary>
        /// <param name="productId"></param>
        /// <param name="isUpdate"></param>
        /// <param name="installLibraryDirectory"></param>
        /// <param name="installDirectory"></param>
        /// <returns></returns>
        public async Task<EInstallUpdateProductResult> InstallOrUpdateProduct(ProductId productId, bool isUpdate, string installLibraryDirectory, string installDirectory)
        {
            // The sleep guard and the cancel handler are disposed on every return below, including
            // the early Busy return.
            Log.Information($"[LCH] InstallOrUpdateProduct({productId}, {isUpdate}, {installLibraryDirectory}, {installDirectory})");

            using (new PreventSleepScope(_osServicesDriver))
            using (var cancelHandler = new CancelTaskHandler(_msg))
            {
                // A cancel message with a null product id cancels any running operation; otherwise
                // the id must match this product, ignoring case.
                cancelHandler.OnTestShouldCancelByProductId += testProductId => { return testProductId == null || productId.Id.Equals(testProductId, StringComparison.InvariantCultureIgnoreCase); };

                // The check and the set are one step. From this point on, every return goes
                // through completeInstallUpdateProduct with the reset on, so IsBusy is cleared on
                // each exit.
                if (!TryTakeBusy())
                {
                    return completeInstallUpdateProduct(productId, EInstallUpdateProductResult.Busy, false);
                }
                try
                {
                    // --- Stage 1: Validate entitlement
                    var entitlement = ValidateEntitlement(productId);
                    if (entitlement == null)
                    {
                        return completeInstallUpdateProduct(productId, EInstallUpdateProductResult.InvalidEntitlement);
                    }
                    else if (cancelHandler.IsCanceled)
                    {
                        return completeInstallUpdateProduct(productId, EInstallUpdateProductResult.Canceled);
                    }
                    else
                    {
                        // --- Stage 2: Setup Install ---
                        var installInfo = _library.GetGameInstallInfo(productId);
                        // A product with no stored install info starts from a blank record. In both
                        // cases the target directory is then replaced by the caller's
                        // installDirectory.
                        installInfo = installInfo ?? new GameInstallInfo();

                        installInfo.InstallDirectory = installDirectory;

                        // ensure the root directory has proper ACLs for Authenticated Users
                        if (!_downloadPlugin.TryEnsureRootLibraryPathConfigured(installLibraryDirectory))
                        {
                            // A failed root setup is fatal only when the library root does not exist.
                            // For example, an update into an existing root records SOURCE_UpdateGame
                            // and RootPermUpdateRecoverableFailure and goes on, while an install into
                            // a missing root records RootPermUpdateFailure and returns
                            // InstallDirCreateFailed.
                            var directoryAlreadyExists = Directory.Exists(installLibraryDirectory);
                            _metrics.AddCounter(
                                isUpdate
                                    ? MetricStrings.SOURCE_UpdateGame
                                    : MetricStrings.SOURCE_InstallGame,
                                directoryAlreadyExists
                                    ? MetricStrings.METRIC_RootPermUpdateRecoverableFailure
                                    : MetricStrings.METRIC_RootPermUpdateFailure);
                            if (!directoryAlreadyExists)
                            {
                                return completeInstallUpdateProduct(productId, EInstallUpdateProductResult.InstallDirCreateFailed);
                            }
                            // if we don't have rights but the root of the library exists then we continue...
                        }

                        // A failure here only records a metric; the install goes on without the
                        // uninstaller.
                        if (!_uninstall.TryEnsureUninstallerExeInLibraryDir(installLibraryDirectory))
                        {
                            _metrics.AddCounter(
                                isUpdate
                                    ? MetricStrings.SOURCE_UpdateGame
                                    : MetricStrings.SOURCE_InstallGame,
                                MetricStrings.METRIC_UninstallCreateFailure);
                            // we continue without uninstall support if this fails...
                        }

                        // Check that our directory exists and can be accessed.
                        try
                        {
                            // Any exception from the existence check or the directory creation stops
                            // the run with InstallDirCreateFailed, before any download starts.
                            if (!Directory.Exists(installInfo.InstallDirectory))
                            {
                                Directory.CreateDirectory(installInfo.InstallDirectory);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, $"[LCH] Failure creating install directory '{installInfo.InstallDirectory}', can't install");
                            return completeInstallUpdateProduct(productId, EInstallUpdateProductResult.InstallDirCreateFailed);
                        }

                        // The handler's own token is passed down, so a matching cancel message stops
                        // the download and install steps.
                        var result = await tryInstallOrUpdateGame(productId, installInfo, cancelHandler.TokenSource.Token);
                        // A cancel seen here wins over whatever result came back, including Success;
                        // otherwise the result from tryInstallOrUpdateGame is passed through as it is.
                        if (cancelHandler.IsCanceled)
                        {
                            return completeInstallUpdateProduct(productId, EInstallUpdateProductResult.Canceled);
                        }
                        else if (result != EInstallUpdateProductResult.Success)
                        {
                            return completeInstallUpdateProduct(productId, result);
                        }
                        // Full Success
                        else
                        {
                            return completeInstallUpdateProduct(productId, EInstallUpdateProductResult.Success);
                        }
                    }
                }
                catch
                {
                    // A step that throws frees the launcher for the next request.
                    IsBusy = false;
                    throw;
                }
            }
        }

        public async Task<ELaunchProductResult> LaunchProduct(ProductId productId, string[] productArgs, bool productArgsIgnoreAppCfg, bool checkForUpdates, string developerDir = null)
        {
            // A null argument list becomes an empty string, so the log line can always be built.
            var argsStr = productArgs == null ? "" : string.Join(",", productArgs);
            Log.Information($"[LCH] InstallOrUpdateProduct({productId}, {argsStr}, {productArgsIgnoreAppCfg}, {checkForUpdates}, {developerDir})");

            using (new PreventSleepScope(_osServicesDriver))
            using (var cancelHandler = new CancelTaskHandler(_msg))
            {
                // Same cancel rule as the install path: a null id or a case-insensitive match on
                // this product cancels the launch.
                cancelHandler.OnTestShouldCancelByProductId += testProductId => { return testProductId == null || productId.Id.Equals(testProductId, StringComparison.InvariantCultureIgnoreCase); };

                // Busy is returned without clearing the flag; every later exit resets it through
                // completeLaunchProduct.
                if (!TryTakeBusy())
                {
                    return completeLaunchProduct(productId, ELaunchProductResult.Busy, false);
                }
                try
                {
                    // --- Stage 1: Validate entitlement
                    var entitlement = ValidateEntitlement(productId);
                    if (entitlement == null)
                    {
                        return completeLaunchProduct(productId, ELaunchProductResult.GameNotEntitled);
                    }

                    // ignore developer entitlements
                    if (!entitlement.IsDeveloper)
                    {
                        // A developer directory is honoured only for developer entitlements; for
                        // others it is dropped, and the normal install and update checks apply.
                        developerDir = null;
                    }

                    if (cancelHandler.IsCanceled)
                    {
                        return completeLaunchProduct(productId, ELaunchProductResult.Canceled);
                    }

                    // --- Stage 2: Launch Game ---
                    var installInfo = _library.GetGameInstallInfo(productId);

                    // With a developer directory, the installed check and the update check are both
                    // skipped, and the launch uses that directory directly.
                    if (developerDir == null)
                    {
                        // Make sure the game was installed
                        if (installInfo == null || !installInfo.Installed)
                        {
                            return completeLaunchProduct(productId, ELaunchProductResult.GameNotInstalled);
                        }

                        // Check for Updates
                        if (checkForUpdates)
                        {
                            // A version the server cannot supply gives CheckUpdateFailed. Any
                            // difference from the installed version, compared by ordinary string
                            // inequality, gives NeedsUpdate and stops the launch.
                            var version = await downloadCurrentGameVersion(productId);
                            if (version == null)
                            {
                                return completeLaunchProduct(productId, ELaunchProductResult.CheckUpdateFailed);
                            }
                            else if (installInfo.InstallVersion != version)
                            {
                                return completeLaunchProduct(productId, ELaunchProductResult.NeedsUpdate);
                            }
                        }
                    }

                    if (cancelHandler.IsCanceled)
                    {
                        return completeLaunchProduct(productId, ELaunchProductResult.Canceled);
                    }

                    // Get LaunchConfig
                    var installDirectory = developerDir ?? installInfo.InstallDirectory;
                    // The launch config file in the chosen directory must exist and have a Main entry;
                    // each missing part gives its own launch result.
                    var launchConfig = _launchConfig.GetLaunchConfig(installDirectory, "fuel.json");
                    if (launchConfig == null)
                    {
                        return completeLaunchProduct(productId, ELaunchProductResult.GameLaunchConfigNotFound);
                    }
                    if (launchConfig.Main == null)
                    {
                        return completeLaunchProduct(productId, ELaunchProductResult.MainExecutableNotFound);
                    }
                
                    // twitch
                    string twitchGameToken = null;
                    // The game token is fetched before the launch so it can be stored with the new
                    // process id afterwards. Without a client id the launch goes ahead with no token.
                    if (string.IsNullOrEmpty(launchConfig.Main.ClientId))
                    {
                        Log.Warning($"[LCH] No client id for {productId}");
                    }
                    else
                    {
                        twitchGameToken = _twitchPlugin.GetGameToken(launchConfig.Main.ClientId, launchConfig.Main.AuthScopes);
                    }
                    
                    // Launch                
                    var result = _processLauncher.LaunchGame(_appConfig.SdkLocation, installDirectory, launchConfig, productArgs, productArgsIgnoreAppCfg);
                    // NoMonetization maps to LaunchRestrictedGeoRegion, and a null result or any other
                    // failed status maps to GameLaunchFailed. ExitCodeNonZero only records a metric
                    // and then carries on down the success path.
                    if (result == null || result.Status != LaunchResult.EStatus.Success)
                    {
                        if (result != null && result.Status == LaunchResult.EStatus.NoMonetization)
                        {
                            return completeLaunchProduct(productId, ELaunchProductResult.LaunchRestrictedGeoRegion);
                        }
                        if (result != null && result.Status == LaunchResult.EStatus.ExitCodeNonZero)                    
                        {  
                            _metrics.AddValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_LaunchExitCodeNonZero, 1, MetricStrings.PIVOT_ProductId, productId.Id);                        
                        }
                        else
                        {
                            return completeLaunchProduct(productId, ELaunchProductResult.GameLaunchFailed);
                        }
                    }

                    // pid
                    int pid = 0;
                    // Only a non-null result reaches this point. The pid stays 0 when the launcher
                    // returns no process object, and that 0 is what gets stored in the credential set.
                    if (result.Process != null)
                    {
                        pid = result.Process.Id;
                    }

                    // record twitch credentials
                    if (!string.IsNullOrEmpty(launchConfig.Main.ClientId) && !string.IsNullOrEmpty(twitchGameToken))
                    {
                        // Credentials are stored under the client id, only when both the client id and
                        // the token are non-empty. They carry the token, pid, creation time from the
                        // injected clock, entitlement id and scopes.
                        _twitchUserStoragePlugin.SetTwitchCredentialSet(launchConfig.Main.ClientId, new TwitchCredentialSet()
                        {
                            AccessToken = twitchGameToken,
                            Pid = pid,
                            Created = _clock.Now(),
                            Entitlement = entitlement.EntitlementId,
                            Scopes = launchConfig.Main.AuthScopes
                        });
                    }

                    // Success                
                    return completeLaunchProduct(productId, ELaunchProductResult.Success);
                }
                catch
                {
                    // A step that throws frees the launcher for the next request.
                    IsBusy = false;
                    throw;
                }
            }
        }

        /// <summary>
        /// Ties a PreventSleep call to an AllowSleep call, so a using block keeps the machine awake
        /// for exactly its own lifetime. The operation methods make one of these at their start.
        /// </summary>
        private class PreventSleepScope : IDisposable
        {
            private readonly IOSServicesDriver _osServicesDriver;

            public PreventSleepScope(IOSServicesDriver osServicesDriver)
            {
                _osServicesDriver = osServicesDriver;
                // Sleep is blocked as soon as the object is built, so the scope has no separate
                // start step.
                _osServicesDriver.PreventSleep();
            }

            public void Dispose()
            {
                // Dispose makes one AllowSleep call for each construction; disposing twice would
                // call it twice.
                _osServicesDriver.AllowSleep();
            }
        }
    }
}
