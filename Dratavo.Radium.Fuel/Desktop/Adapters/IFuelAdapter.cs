/*
 * Contract the interface programs against: events carry library state, game changes, errors,
 * prompts, token requests and migration results outward, and methods carry user commands and
 * replies back in.
 */
using Dratavo.Radium.Desktop.Framework;
using Dratavo.Radium.Fuel.Desktop.Models;
using System;

namespace Dratavo.Radium.Fuel.Desktop.Adapters
{
    public interface IFuelAdapter : IDesktopAdapter
    {
        event EventHandler<FuelInitializeEventArgs> FuelInitialize;
        event EventHandler<FuelGameInfosChangedEventArgs> FuelGameInfosChanged;
        event EventHandler<FuelLibraryStateChangedArgs> FuelLibraryStateChanged;
        event EventHandler<FuelLibraryMessageArgs> FuelLibraryMessage;
        event EventHandler<FuelLibraryInstallErrorArgs> FuelLibraryInstallError;
        event EventHandler<FuelLibraryUninstallErrorArgs> FuelLibraryUninstallError;
        event EventHandler<FuelLibraryLaunchErrorArgs> FuelLibraryLaunchError;
        event EventHandler<FuelLibraryGeneralErrorArgs> FuelLibraryGeneralError;
        /// <summary>
        /// Replies go back through FuelLibraryQueryResponded with the same query type and product
        /// id.
        /// </summary>
        event EventHandler<FuelLibraryQueryArgs> FuelLibraryQuery;
        /// <summary>
        /// A handler should obtain tokens and call RefreshTokenRenewed, because the adapter's
        /// pending renewal task completes only through that call.
        /// </summary>
        event EventHandler<RequestRenewRefreshTokenArgs> RequestRenewRefreshToken;
        event EventHandler<FuelLibraryUpdateBlockingActivityArgs> FuelLibraryUpdateBlockingActivity;
        event EventHandler<FuelLibraryItemInvokeCompleteArgs> FuelLibraryItemInvokeComplete;
        event EventHandler<FuelMigrationCompleteArgs> MigrationComplete;
        /// <summary>
        /// Returns false when the listener is missing or its Initialize reports a failure.
        /// </summary>
        bool TryReInitializeFuelCore();
        void CreateShortcutsForProduct(string pid, bool includeDesktop);
        void UninstallProduct(string pid);
        void RefreshProducts(bool throttleFullRefreshByTimeInterval);
        /// <summary>
        /// Ignored while the library is in Init; otherwise the result arrives later as
        /// FuelLibraryItemInvokeComplete.
        /// </summary>
        void TryInvokeProduct(string pid, FuelGameInfo.GameInstallState viewInstallContext, FuelGameInfo.GameRunningState viewRunContext);
        void DowngradeLibraryItem(string pid);
        FuelGameInfo[] GetGames();
        void RefreshTokenRenewed(string refreshToken, string accessToken);
        void FuelLibraryQueryResponded(FuelLibraryQueryType type, string prodIdContext, bool queryResponseAffirmative);
        void Migrate();
    }
}
