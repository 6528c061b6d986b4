/*
 * Wires the real installed-games store, uninstall registration and shortcut manager over one
 * randomly named temporary folder, so platform tests work on real files and the machine registry.
 * TestEntitlements answers ownership and current-version lookups from two dictionaries that a test
 * fills, and TestOSDriver places the library, app, desktop and start menu paths under the
 * fixture's root. The constructor makes the root and the store under Root/db, ensures the OS
 * uninstall key exists, and only then builds the registration and shortcut objects. Install fills
 * both entitlement dictionaries, writes a game folder and saves a matching record, and Dispose
 * deletes the whole root. Test classes derive from PlatformFixture, and xUnit builds a new test
 * class instance per test, so each test gets a fresh root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Plugin.Persistence;
using Amazon.MCP.Plugin.Persistence.Models;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using MCP.Plugin.InstalledGames;
using Microsoft.Win32;

namespace Tests.Platform
{
    /// <summary>Owned games and their current versions, as a test sets them.</summary>
    public class TestEntitlements : IEntitlementsDatabase, IEntitlementPlugin
    {
        /// <summary>
        /// Keyed by product id; Install writes entries here, and Get answers null for an id that
        /// was never added.
        /// </summary>
        public Dictionary<ProductId, GameProductInfo> Owned { get; } = new Dictionary<ProductId, GameProductInfo>();
        /// <summary>
        /// Keyed by entitlement id ("ent-" plus the game id, as Install sets it), not by product
        /// id; a missing key makes CurrentVersionForGameAsync yield null.
        /// </summary>
        public Dictionary<string, string> CurrentVersions { get; } = new Dictionary<string, string>();

        public GameProductInfo Get(ProductId productId) => Owned.TryGetValue(productId, out var p) ? p : null;
        /// <summary>
        /// maxResults is ignored: every owned game is returned, in a new list, so a caller changing
        /// the list leaves Owned as it was.
        /// </summary>
        public List<GameProductInfo> ActiveEntitlements(int maxResults) => new List<GameProductInfo>(Owned.Values);
        /// <summary>
        /// Nothing is fetched; the task is already completed with false.
        /// </summary>
        public Task<bool> SyncGoods(IRetryPolicy retryPolicy) => Task.FromResult(false);
        /// <summary>
        /// Clears only Owned; CurrentVersions keeps its entries.
        /// </summary>
        public void RemoveAll() => Owned.Clear();

        public Task<string> CurrentVersionForGameAsync(string entitlementId) =>
            Task.FromResult(CurrentVersions.TryGetValue(entitlementId, out var v) ? v : null);

        /// <summary>
        /// Any path that needs a downloaded manifest throws here, so tests can only reach code that
        /// uses the manifest already on the record.
        /// </summary>
        public Task<ManifestWithVersion> DownloadManifestAsync(string entitlementId) => throw new NotSupportedException();
    }

    /// <summary>The OS folders, all under one temporary folder.</summary>
    public class TestOSDriver : IOSDriver
    {
        /// <summary>
        /// Every path this driver returns, except a secondary library root, is built under this
        /// folder.
        /// </summary>
        private readonly string _root;
        public TestOSDriver(string root) { _root = root; }
        public string GetPrimaryLibraryRoot() => Path.Combine(_root, "Games Library");
        /// <summary>
        /// Built from the given drive or folder root, not from _root.
        /// </summary>
        public string GetSecondaryLibraryRoot(string pathRoot) => Path.Combine(pathRoot, "Games Library");
        /// <summary>
        /// Only the primary root is reported, so code that walks all libraries sees one folder.
        /// </summary>
        public string[] GetAllLibraryRoots() => new[] { GetPrimaryLibraryRoot() };
        /// <summary>
        /// The remover path below is where UninstallTests copies the built remover before asking
        /// the plug-in to place it in the library.
        /// </summary>
        public string AppLocation => Path.Combine(_root, "app", "TwitchGameInstaller.exe");
        public string AppRemoverLocation => Path.Combine(_root, "app", "TwitchGameRemover.exe");
        public string UserDesktopPath => Path.Combine(_root, "Desktop");
        /// <summary>
        /// The all-users and per-user desktops are the same folder, and so are the two start menus
        /// below, so every shortcut lands under the root.
        /// </summary>
        public string CommonDesktopPath => UserDesktopPath;
        public string CommonStartMenuPath => UserStartMenuPath;
        public string UserStartMenuPath => Path.Combine(_root, "Start Menu");
        /// <summary>
        /// A no-op: folders keep whatever permissions the temporary folder gives them.
        /// </summary>
        public void EnsureDirectoryAllUsersPermissions(string installRootDirectory) { }
    }

    /// <summary>
    /// The platform plug-ins as the containers join them, over stores in a temporary folder and
    /// the OS uninstall list that Windows always has.
    /// </summary>
    public class PlatformFixture : IDisposable
    {
        /// <summary>
        /// A random name under the temp path, not created until the constructor runs.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public TestEntitlements Entitlements { get; } = new TestEntitlements();
        public TestOSDriver OSDriver { get; }
        /// <summary>
        /// Shared with UninstallPlugin in UninstallTests, where the test subscribes to see what the
        /// plug-in publishes.
        /// </summary>
        public MessengerHub Hub { get; } = new MessengerHub();
        public InstalledGamesPlugin InstalledGames { get; }
        public WindowsRegisterInstallation Registration { get; }
        public ShortcutManager Shortcuts { get; }

        public PlatformFixture()
        {
            // Made first, so the root exists before anything writes under it.
            Directory.CreateDirectory(Root);
            OSDriver = new TestOSDriver(Root);
            // UninstallTests opens a second TestablePersistence on this same Root/db folder for
            // its user log.
            var persistence = new TestablePersistence(Path.Combine(Root, "db"));
            // The one TestEntitlements serves both entitlement interfaces it implements, so
            // ownership and current versions come from the same dictionaries.
            InstalledGames = new InstalledGamesPlugin(new BaseDatabaseInstance<GameInstallInfo>(persistence), Entitlements, Entitlements,
                new JsonLaunchConfigProvider(), new WindowsProcessLauncher());
            // CreateSubKey makes the uninstall key if it is missing, or opens it if it is there,
            // and the handle is closed at once; the key must exist before the registration object
            // is built and before tests open subkeys of it. It lives under LocalMachine and
            // Dispose leaves it in place.
            Registry.LocalMachine.CreateSubKey(WindowsRegisterInstallation.UninstallRegistryLocation).Close();
            Registration = new WindowsRegisterInstallation(OSDriver);
            // Takes InstalledGames, and the shortcut paths it makes show up afterwards in the
            // game's record as ShortcutLocations.
            Shortcuts = new ShortcutManager(new WindowsShortcutDriver(), OSDriver, new JsonLaunchConfigProvider(), InstalledGames);
        }

        /// <summary>An owned game installed in the library: fuel.json, its files and its record.</summary>
        public GameInstallInfo Install(string id, string version, params string[] files)
        {
            var pid = new ProductId(id);
            // For Install("a", "1.0") this gives entitlement id "ent-a", title "Game a" and a
            // current version of "1.0", the title the uninstall entry later shows as DisplayName.
            Entitlements.Owned[pid] = new GameProductInfo { Id = "ent-" + id, ProductId = pid, ProductTitle = "Game " + id, ProductPublisher = "Pub" };
            Entitlements.CurrentVersions["ent-" + id] = version;
            // The game folder is Root/Games Library/<id>.
            var dir = Path.Combine(OSDriver.GetPrimaryLibraryRoot(), id);
            Directory.CreateDirectory(dir);
            // A minimal launch config whose Main command is "game"; it is also listed first in the
            // manifest below.
            File.WriteAllText(Path.Combine(dir, "fuel.json"), "{\"Main\":{\"Command\":\"game\"}}");
            foreach (var file in files)
            {
                // Files are relative paths that may hold subfolders, such as "bin/data.pak", so
                // the parent folder is made first; each file's text is its own relative path.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
                File.WriteAllText(Path.Combine(dir, file), file);
            }
            // InstallVersion equals the version just set as current, so the game is recorded as
            // installed and up to date.
            var info = new GameInstallInfo
            {
                Id = id, ProductId = pid, ProductTitle = "Game " + id, InstallDirectory = dir, Installed = true, InstallVersion = version,
                ManifestData = new global::MCP.Common.Contracts.Manifest.Manifest()
            };
            // The manifest lists fuel.json and then each given file, so a manifest-driven delete
            // removes exactly these and leaves any other file.
            info.ManifestData.Files.Add(new global::MCP.Common.Contracts.Manifest.ManifestFile { Path = "fuel.json" });
            foreach (var file in files)
                info.ManifestData.Files.Add(new global::MCP.Common.Contracts.Manifest.ManifestFile { Path = file });
            // Saved in the installed-games store; the returned record is what tests pass on and
            // assert against.
            InstalledGames.Save(info);
            return info;
        }

        public void Dispose()
        {
            // Deletes the root and everything under it, if it still exists.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
