/*
 * Links the interface and the game library singleton in both directions: commands such as install,
 * launch, uninstall, refresh, shortcuts and downgrade go to FuelGameLibrary, mostly on background
 * tasks through TaskEx.TryRun, while library callbacks come back through the Raise methods as
 * events. A FuelListener must be supplied through SetFuelListener first; without it, refresh does
 * nothing and re-initialization logs an error and returns false. Token renewal is a round trip:
 * RenewRefreshToken raises a request event and returns a task that RefreshTokenRenewed completes.
 * MigrationStatus is shared state, written by RaiseMigrationComplete and copied into every
 * initialize snapshot.
 */
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Dratavo.Logging;
using Dratavo.Radium.Desktop.Framework;
using Dratavo.Radium.Fuel.Desktop.Models;
using Dratavo.Radium.Fuel.Utilities;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Dratavo.Common.Base;
using Dratavo.Common.Extensions;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;
using EventArgs = System.EventArgs;

namespace Dratavo.Radium.Fuel.Desktop.Adapters
{
    public class FuelAdapter : IFuelAdapter
    {
        private static readonly LogCategory Logger = FuelUtility.Logger;

        public event EventHandler<FuelInitializeEventArgs> FuelInitialize = null;

        public event EventHandler<FuelGameInfosChangedEventArgs> FuelGameInfosChanged = null;

        public event EventHandler<FuelLibraryStateChangedArgs> FuelLibraryStateChanged = null;

        public event EventHandler<FuelLibraryMessageArgs> FuelLibraryMessage = null;

        public event EventHandler<FuelLibraryInstallErrorArgs> FuelLibraryInstallError = null;

        public event EventHandler<FuelLibraryUninstallErrorArgs> FuelLibraryUninstallError = null;

        public event EventHandler<FuelLibraryLaunchErrorArgs> FuelLibraryLaunchError = null;

        public event EventHandler<FuelLibraryQueryArgs> FuelLibraryQuery = null;

        public event EventHandler<FuelLibraryGeneralErrorArgs> FuelLibraryGeneralError = null;

        public event EventHandler<RequestRenewRefreshTokenArgs> RequestRenewRefreshToken = null;

        public event EventHandler<RefreshTokenRenewedEventArgs> RefreshTokenRenewedEvent = null;

        public event EventHandler<FuelLibraryQueryResponseArgs> FuelLibraryQueryRespondedEvent = null;

        public event EventHandler<FuelLibraryItemInvokeCompleteArgs> FuelLibraryItemInvokeComplete = null;

        public event EventHandler<FuelLibraryUpdateBlockingActivityArgs> FuelLibraryUpdateBlockingActivity = null;

        public event EventHandler<FuelMigrationCompleteArgs> MigrationComplete = null;

        public event EventHandler DoPostInitialization = null;

        /// <summary>
        /// Last status reported through RaiseMigrationComplete; every FuelInitialize snapshot
        /// copies it, so the snapshot reflects the latest reported outcome.
        /// </summary>
        public FuelMigrationStatus MigrationStatus { get; set; }

        /// <summary>
        /// Joins RenewRefreshToken to RefreshTokenRenewed: the first passes the request-raising
        /// method to Trigger and returns its task, and the second finishes that task with
        /// SetComplete.
        /// </summary>
        private readonly TaskManualResetEvent<RefreshTokenRenewedEventArgs> _refreshTokenTaskManualResetEvent = new TaskManualResetEvent<RefreshTokenRenewedEventArgs>();

        // Do not remove, explicitly need to set the listener
        private FuelListener _listener;
        /// <summary>
        /// RefreshProducts and TryReInitializeFuelCore both treat a null listener as not ready, so
        /// this must be called before they can do any work.
        /// </summary>
        public void SetFuelListener(FuelListener listener)
        {
            _listener = listener;
        }

        /// <summary>
        /// Re-broadcasts the current library snapshot without starting or restarting the core.
        /// </summary>
        public void Initialize()
        {
            RaiseFuelInitialize();
        }

        /// <summary>
        /// With no listener it returns false and raises nothing.
        /// </summary>
        public bool TryReInitializeFuelCore()
        {
            if (_listener == null)
            {
                Logger.Error("Fuel _listener was null.");
                return false;
            }

            // A null return from the listener's Initialize counts as success; any returned value
            // means the attempt failed.
            var result = _listener.Initialize() == null;
            // Raised whatever the outcome, so the interface gets a fresh snapshot, including the
            // listener's failure message, after each attempt.
            RaiseFuelInitialize();
            return result;
        }


        /// <summary>
        /// Runs synchronously on the caller's thread, and the result of
        /// TryCreateShortcutsForProduct is discarded.
        /// </summary>
        public void CreateShortcutsForProduct(string pid, bool includeDesktop)
        {
            BaseSingleton<FuelGameLibrary>.Instance.TryCreateShortcutsForProduct(new ProductId(pid), includeDesktop);
        }

        public void UninstallProduct(string pid)
        {
            // Blocks a background task on the uninstall's Result; the boolean outcome is not
            // returned to the caller.
            TaskEx.TryRun(() =>
            {
                return BaseSingleton<FuelGameLibrary>.Instance.TryUninstallProduct(new ProductId(pid)).Result;
            });
        }

        public void DowngradeLibraryItem(string pid)
        {
            // Runs synchronously, unlike uninstall and refresh.
            BaseSingleton<FuelGameLibrary>.Instance.ClearInstalledVersion(new ProductId(pid));
        }

        public void RefreshProducts(bool throttleFullRefreshByTimeInterval)
        {
            TaskEx.TryRun(() =>
            {
                // Short-circuits to false without touching the library if no listener is set or it
                // has not finished initializing; otherwise it waits on a full refresh and passes
                // the throttle flag through unchanged.
                return _listener != null && _listener.IsInitialized && BaseSingleton<FuelGameLibrary>.Instance.DoLibraryRefreshAsync(refreshType: ELibraryRefreshType.Full, throttleFullRefreshByTimeInterval: throttleFullRefreshByTimeInterval).Result;
            });
        }

        public FuelGameInfo[] GetGames()
        {
            return BaseSingleton<FuelGameLibrary>.Instance.GetGameInfos();
        }

        public void TryInvokeProduct(string pid, FuelGameInfo.GameInstallState expectedViewInstallContext, FuelGameInfo.GameRunningState expectedViewRunContext)
        {
            // Requests are dropped, not queued, while the library is in Init, and no completion
            // event is raised for them.
            if (BaseSingleton<FuelGameLibrary>.Instance.State == FuelLibraryState.Init)
            {
                Logger.Warn("TryInvokeProduct ignored while in init state");
                return;
            }

            // Started before the lookup and the background task, so TimeToInvokeMS also covers
            // task startup.
            var sw = Stopwatch.StartNew();

            // If pid matches no game, info is null and invokeType falls back to None; the invoke
            // still runs below.
            FuelGameInfo info = BaseSingleton<FuelGameLibrary>.Instance.GetGameInfos().FirstOrDefault(g => g.ID == pid);
            var invokeType = info?.InvokeType ?? FuelLibraryInvokeType.None;

            if (invokeType == FuelLibraryInvokeType.Launch)
            {
                // Raised on the caller's thread before the background work starts; info cannot be
                // null here, because a missing game gives None rather than Launch.
                BaseSingleton<FuelHelper>.Instance.RaiseFuelLaunchStatusChanged(new FuelLaunchStatusChangedEventArgs(FuelLaunchStatus.PlatformLaunching, info.Title));
            }

            TaskEx.TryRun(() =>
            {
                var success = BaseSingleton<FuelGameLibrary>.Instance.TryInvokeProduct(pid, expectedViewInstallContext, expectedViewRunContext);
                sw.Stop();

                // invokeLaunchedApp and fromShortcut are always false on this path, and invokeType
                // is the value read before the task started.
                RaiseFuelLibraryItemInvokeComplete(pid, success, invokeType, false, false, sw.ElapsedMilliseconds);
            });
        }

        /// <summary>
        /// Packs the arguments into one completion event; handlers run synchronously on the calling
        /// thread, which for TryInvokeProduct is the background task.
        /// </summary>
        public void RaiseFuelLibraryItemInvokeComplete(string pid, bool success, FuelLibraryInvokeType invokeType, bool invokeLaunchedApp, bool fromShortcut, long timeElapsed)
        {
            FuelLibraryItemInvokeComplete?.Invoke(this, new FuelLibraryItemInvokeCompleteArgs()
            {
                ProductID = pid,
                Success = success,
                InvokeType = invokeType,
                InvokeLaunchedApp = invokeLaunchedApp,
                FromShortcut = fromShortcut,
                TimeToInvokeMS = timeElapsed
            });
        }

        /// <summary>
        /// This and the following Raise methods forward library callbacks unchanged; the
        /// null-conditional call means nothing happens when no handler is attached.
        /// </summary>
        public void RaiseFuelLibraryStateChanged(FuelLibraryState state, string context)
        {
            FuelLibraryStateChanged?.Invoke(this, new FuelLibraryStateChangedArgs(state, context));
        }

        public void RaiseFuelLibraryMessage(FuelLibraryMessageArgs msg)
        {
            FuelLibraryMessage?.Invoke(this, msg);
        }

        public void RaiseFuelLibraryUninstallError(FuelLibraryUninstallErrorArgs msg)
        {
            FuelLibraryUninstallError?.Invoke(this, msg);
        }

        public void RaiseFuelLibraryInstallError(FuelLibraryInstallErrorArgs msg)
        {
            FuelLibraryInstallError?.Invoke(this, msg);
        }

        public void RaiseFuelLibraryLaunchError(FuelLibraryLaunchErrorArgs msg)
        {
            FuelLibraryLaunchError?.Invoke(this, msg);
        }

        public void RaiseFuelLibraryGeneralError(FuelLibraryGeneralErrorArgs msg)
        {
            FuelLibraryGeneralError?.Invoke(this, msg);
        }

        public void RaiseLibraryQuery(FuelLibraryQueryArgs msg)
        {
            FuelLibraryQuery?.Invoke(this, msg);
        }

        /// <summary>
        /// Converts the library's GameStateInfo arrays into interface models: added and modified
        /// become FuelGameInfo, removed is reduced to product id strings. For example, two removed
        /// games with ids a and b become [a, b], and a null removed array becomes an empty array.
        /// </summary>
        public void RaiseFuelGameInfosChanged(FuelGameInfosChangedReason reason, GameStateInfo[] gamesAdded, GameStateInfo[] gamesModified, GameStateInfo[] gamesRemoved)
        {
            var added = gamesAdded.Convert(g => new FuelGameInfo(g, null));
            var modified = gamesModified.Convert(g => new FuelGameInfo(g, null));
            var removed = gamesRemoved?.ToList().Select(g => g.GameRef.ProductId.Id).ToArray() ?? new string[0];

            FuelGameInfosChanged?.Invoke(this, new FuelGameInfosChangedEventArgs(reason, added, modified, removed));
        }

        public void RaiseFuelInitialize()
        {
            // Builds the game list the same way RaiseFuelGameInfosChanged does, converting each
            // game with a null second argument.
            var infos = BaseSingleton<FuelGameLibrary>.Instance.GetGames().Convert(g => new FuelGameInfo(g, null));
            // Null when no listener is set or it holds no failure; only the message text goes into
            // the snapshot.
            var error = _listener?.FuelCoreInitializationFailure;

            FuelInitialize?.Invoke(this, new FuelInitializeEventArgs()
            {
                Games = infos,
                State = BaseSingleton<FuelGameLibrary>.Instance.State,
                Context = BaseSingleton<FuelGameLibrary>.Instance.StateContext,
                FuelCoreInitializationError = error?.Message,
                MigrationStatus = MigrationStatus,
            });

            // Each snapshot is followed by a blocking-activity event with no product and type
            // None, so the interface starts from a state with no update or install in progress.
            RaiseUpdateBlockingActivity(new FuelLibraryUpdateBlockingActivityArgs()
            {
                ProductId = null,
                Type = FuelLibraryBlockingActivityType.None
            });
        }

        public void RaiseRequestRenewRefreshToken()
        {
            RequestRenewRefreshToken?.Invoke(this, new RequestRenewRefreshTokenArgs());
        }

        public void RaiseUpdateBlockingActivity(FuelLibraryUpdateBlockingActivityArgs args)
        {
            FuelLibraryUpdateBlockingActivity?.Invoke(this, args);
        }

        public void FuelLibraryQueryResponded(FuelLibraryQueryType type, string prodIdContext, bool queryResponseAffirmative)
        {
            FuelLibraryQueryRespondedEvent?.Invoke(this, new FuelLibraryQueryResponseArgs()
            {
                Type = type,
                ProdIdContext = prodIdContext,
                QueryResponseAffirmative = queryResponseAffirmative
            });
        }

        public Task<RefreshTokenRenewedEventArgs> RenewRefreshToken()
        {
            // The returned task completes when RefreshTokenRenewed supplies the tokens; until then
            // it stays pending.
            return _refreshTokenTaskManualResetEvent.Trigger(RaiseRequestRenewRefreshToken);
        }

        public void RefreshTokenRenewed(string refreshToken, string accessToken)
        {
            // The waiting task completes before handlers of the renewed event are notified, so a
            // handler that asks for another renewal starts a new one; each side gets its own args
            // object holding the same tokens.
            _refreshTokenTaskManualResetEvent.SetComplete(new RefreshTokenRenewedEventArgs(refreshToken, accessToken));
            RefreshTokenRenewedEvent?.Invoke(this, new RefreshTokenRenewedEventArgs(refreshToken, accessToken));
        }

        /// <summary>
        /// "Migrate" Radium's UserSettings to other places as necessary.
        ///
        /// Patch V1.2 Notes: Laguna isn't going to own the UI/UX, instead they
        /// will provide an API to simulate a migration inside our code. So all
        /// we have to do is call that after they've authenticated.
        /// </summary>
        public void Migrate()
        {
            // Runs on one background task, so DoPostInitialization fires after DoMigration
            // returns; if DoMigration throws, the event is not raised.
            TaskEx.TryRun(() =>
            {
                Utilities.MigrationUtility.DoMigration();
                DoPostInitialization?.Invoke(this, System.EventArgs.Empty);
            });
        }
        
        public void RaiseMigrationComplete(FuelMigrationStatus result, string errorCode = null)
        {
            // Stored before the event is raised, so handlers and later FuelInitialize snapshots
            // see the same value.
            MigrationStatus = result;
            MigrationComplete?.Invoke(this, new FuelMigrationCompleteArgs(result, errorCode));
        }
    }
}
