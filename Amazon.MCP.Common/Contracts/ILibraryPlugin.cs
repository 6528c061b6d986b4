/*
 * Declares the library plug-in and the launcher services. The library plug-in lists owned games
 * and their install records, refreshes the games list and finishes an install. The launcher
 * services install, update, launch and check entitlement of a product by its id. Outcomes come
 * back as the shared result enums.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Amazon.MCP.Common.Contracts
{
    /// <summary>The owned games, their install states, and the end of an install.</summary>
    public interface ILibraryPlugin
    {
        Game GetGame(ProductId productId);
        GameInstallInfo GetGameInstallInfo(ProductId productId);
        List<Game> InstallableGames { get; }
        Task<bool> UpdateEntitledGamesList();
        EInstallUpdateProductResult InstallGame(ProductId productId, GameInstallInfo installInfo, CancellationToken? cancelToken);
        void ClearEntitlementsDb();
        /// <summary>
        /// Defaults to GamesList, the same value as the Full and UpdateAvailabilityChanges aliases,
        /// so a request under those names is this default refresh.
        /// </summary>
        Task<GameInstallInstancesRefreshed> TryRefreshGamesListAsync(ELibraryRefreshType refreshType = ELibraryRefreshType.GamesList, ProductId[] filter = null);
    }

    /// <summary>Installs, updates and launches owned games.</summary>
    public interface ILauncherServices
    {
        Task<EInstallUpdateProductResult> InstallOrUpdateProduct(ProductId productId, bool isUpdate, string installLibraryDirectory, string installDirectory);
        /// <summary>
        /// The product args, the ignore-config flag and the developer folder match LauncherAppArgs'
        /// ProductArgs, ProductArgsIgnoreCfg and DeveloperInstallDirectory. developerDir defaults
        /// to null.
        /// </summary>
        Task<ELaunchProductResult> LaunchProduct(ProductId productId, string[] productArgs, bool productArgsIgnoreAppCfg, bool checkForUpdates, string developerDir = null);
        Task<bool> CheckCachedEntitledAsync(ProductId pid, bool updateCacheOnMiss = true, bool updateCacheOnHit = false);
        bool IsRunning(ProductId productId);
        bool TryCreateShortcutsForProduct(ProductId pid, bool includeDesktop);
    }
}
