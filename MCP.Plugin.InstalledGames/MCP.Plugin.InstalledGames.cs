/*
 * Keeps one install record per product in a keyed database and uses it to tell whether a game is
 * installed, entitled, on the current version or running. IsInstalled also prunes records whose
 * install directory has disappeared, so later lookups for that product return null. IsUpToDate
 * needs an install record, an entitlement database entry and the entitlement service's current
 * version, while IsRunning finds the executable through the launch config in the install
 * directory. A second class records the operating-system user and a timestamp once the container
 * is built, and it logs failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Data;
using JetBrains.Annotations;
using Equ;
using Serilog;

namespace MCP.Plugin.InstalledGames {
    [UsedImplicitly]
    public class InstalledGamesPlugin : IInstalledGamesPlugin {
        public InstalledGamesPlugin([NotNull] IFuelDatabase<GameInstallInfo> db,
                                    [NotNull] IEntitlementPlugin entitlement,
                                    [NotNull] IEntitlementsDatabase entitlementsDatabase,
                                    [NotNull] ILaunchConfigProvider launchConfig,
                                    [NotNull] IProcessLauncher processLauncher) {
            _db = db;
            _entitlement = entitlement;
            _entitlementDb = entitlementsDatabase;
            _launchConfig = launchConfig;
            _processLauncher = processLauncher;
        }

        /// <summary>
        /// ClearInstalledVersion persists its edit through this method, so any change to how
        /// records are written applies to it as well.
        /// </summary>
        public void Save([NotNull] GameInstallInfo info) {
            Log.Information($"InstalledGamesPlugin.Save({info?.ProductId})");
            _db.Add(info);
        }

        [CanBeNull]
        public GameInstallInfo Get(ProductId productId) {
            return _db.Get(productId.Id);
        }

        /// <summary>
        /// The directory check runs before the Installed flag is read, so a record whose directory
        /// is gone is deleted even when its flag is false.
        /// </summary>
        public bool IsInstalled(ProductId productId) {
            Log.Information($"InstalledGamesPlugin.IsInstalled({productId})");
            var info = _db.Get(productId.Id);
            if (info == null)
                return false;
            if (!Directory.Exists(info.InstallDirectory)) {
                Log.Warning($"Product '{productId}' state is installed but directory missing '{info.InstallDirectory}', removing from db");
                _db.Remove(info);
                return false;
            }
            return info.Installed;
        }

        public bool IsEntitledInDb(ProductId productId) {
            return _entitlementDb.Get(productId) != null;
        }

        /// <summary>
        /// The version becomes an empty string, not null. IsUpToDate then compares it with a
        /// non-empty current version, so the product reports as out of date.
        /// </summary>
        public void ClearInstalledVersion(ProductId pid) {
            var info = Get(pid);
            if(info == null) {
                Log.Error($"Couldn't find install info for pid {pid}");
                return;
            }
            
            Log.Information($"Cleared installed version: {pid}");
            info.InstallVersion = "";
            Save(info);
        }

        /// <summary>
        /// Each missing prerequisite (record, Installed flag, entitlement entry) returns false.
        /// Only a missing current version throws.
        /// </summary>
        public async Task<bool> IsUpToDate(ProductId productId) {
            Log.Information($"InstalledGamesPlugin.IsUpToDate({productId})");
            var info = _db.Get(productId.Id);
            if (info == null) // not even installed
                return false;

            if (!info.Installed)
                return false;

            var product = _entitlementDb.Get(productId);
            if (product == null)
                return false;

            var installed = _db.Get(productId.Id);
            var current = await _entitlement.CurrentVersionForGameAsync(product.Id);
            // A null current version is treated as a broken entitlement record, not as "not
            // current", so callers must handle DbEntitlementInvalidException.
            if (current == null)
                throw new DbEntitlementInvalidException {ProdId = productId, ProdInfo = product};
            // This is an ordinal string comparison. For example, "1.2" and "1.2.0" do not match,
            // and IsUpToDate returns false.
            var isCurrent = current == installed.InstallVersion;
            return isCurrent;
        }

        public List<GameInstallInfo> All(int count) {
            Log.Information($"InstalledGamesPlugin.All({count})");
            return _db.All(count);
        }

        /// <summary>
        /// Returns false when there is no install record, no fuel.json config, or no Main entry. It
        /// checks the process only when the executable path can be built.
        /// </summary>
        public bool IsRunning(ProductId productId) {
            var installInfo = Get(productId);
            if (installInfo == null)
                return false;

            var installDirectory = installInfo.InstallDirectory;
            var launchData = _launchConfig.GetLaunchConfig(installDirectory, "fuel.json");
            if (launchData == null)
                return false;
            if (launchData.Main == null) {
                Log.Error($"[InstalledGamesPlugin.IsRunning] {productId} in {installDirectory} has no Main!");
                return false;
            }
            // If Command is an absolute path, Path.Combine returns it unchanged and ignores the
            // install directory.
            var exe = Path.Combine(installDirectory, launchData.Main.Command);
            return _processLauncher.IsRunning(exe);
        }

        [NotNull] private readonly IEntitlementPlugin _entitlement;
        [NotNull] private readonly IEntitlementsDatabase _entitlementDb;
        [NotNull] private IFuelDatabase<GameInstallInfo> _db;
        [NotNull] private readonly ILaunchConfigProvider _launchConfig;
        [NotNull] private readonly IProcessLauncher _processLauncher;
    }

    /// <summary>
    /// Carries the product id and its entitlement record so a handler can tell which entry had no
    /// current version.
    /// </summary>
    public class DbEntitlementInvalidException : Exception {
        public ProductId ProdId { get; set; }
        public GameProductInfo ProdInfo { get; set; }
    }

    [UsedImplicitly]
    public class UserLogDatabase : IUserLogDatabase, IStartablePostContainerBuild {
        public UserLogDatabase([NotNull] IFuelDatabase<UserLog> db,
                               [NotNull] IOSServicesDriver osServicesDriver,
                               [NotNull] IClock clock) {
            _db = db;
            _osServicesDriver = osServicesDriver;
            _clock = clock;
        }

        public void Add(UserLog log) {
            Log.Information($"UserLogDatabase.Add({log})");
            _db.Add(log);
        }

        [NotNull]
        public List<string> AllUsers() {
            Log.Information($"UserLogDatabase.AllUsers()");
            // Reads at most 1000 records. Each Id is whatever user name logUser stored, so the
            // list can include the fallback value.
            return _db.All(1000).Select(d => d.Id).ToList();
        }

        private readonly IOSServicesDriver _osServicesDriver;
        private readonly IClock _clock;

        /// <summary>
        /// Runs once the container is built, so the user is logged at each launcher start.
        /// </summary>
        public void StartPostContainerBuild() {
            logUser();
        }

        private void logUser() {
            Log.Information("UserLogDatabase.logUser() BEGIN");
            // Stays as the Id when the user lookup throws, so a record is still written.
            const string unknown = "__unknown__";
            var who = unknown;
            try {
                who = _osServicesDriver.CurrentUser;
            }
            catch (Exception e)
            {
                Log.Error(e, $"Couldn't retrieve windows identity: {e.Message}");
            }
            var now = _clock.Now();
            var user = new UserLog {
                Id = who,
                Date = now,
            };
            // A database failure is logged and not rethrown, so a failed write does not stop
            // startup.
            try {
                _db.Add(user);
            } catch(Exception e) {
                Log.Error(e, $"Unable to add to database for item '{user.Id}'");
            }
            Log.Information("UserLogDatabase.logUser() END");
        }

        private IFuelDatabase<UserLog> _db;
    }
}
