/*
 * Drives UninstallPlugin over the fixture's components. The tests check a full game delete (files,
 * uninstall entry, shortcuts, record and published messages), a manifest-only file delete that
 * keeps unlisted files, and placement of the remover, which is then started from the registered
 * command. The last test also wipes the plug-in's stored data. The constructor adds a user log
 * store on the fixture's Root/db folder and hands the plug-in one RegistryStorage in two argument
 * positions.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Plugin.Metrics;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Amazon.MCP.Plugin.SecureStorage;
using Amazon.MCP.Plugin.Uninstall;
using Amazon.MCP.Common.Data;
using Amazon.MCP.Plugin.Persistence;
using Amazon.MCP.Plugin.Persistence.Models;
using Amazon.MCP.Common.Implementations;
using MCP.Plugin.InstalledGames;
using Microsoft.Win32;
using Xunit;

namespace Tests.Platform
{
    public class UninstallTests : PlatformFixture
    {
        /// <summary>
        /// One instance fills both storage parameters of UninstallPlugin; the last test writes
        /// through it before asking the plug-in to wipe.
        /// </summary>
        private readonly RegistryStorage _storage = new RegistryStorage();
        private readonly UninstallPlugin _uninstall;

        public UninstallTests()
        {
            // Opens the same Root/db folder that the fixture's installed-games store uses.
            var users = new UserLogDatabase(new BaseDatabaseInstance<UserLog>(new TestablePersistence(Path.Combine(Root, "db"))),
                new WindowsServicesDriver(), new Clock());
            _uninstall = new UninstallPlugin(Entitlements, Registration, InstalledGames, new WindowsServicesDriver(), OSDriver, Hub,
                _storage, Shortcuts, new Amazon.MCP.Plugin.SecureStorage.TestableAppConfig(), _storage, users, new MetricsPlugin("test", System.DateTime.UtcNow));
        }

        [Fact]
        public void DeletedGameLeavesNoFilesEntryShortcutsOrInstalledRecord()
        {
            var info = Install("a", "1.0", "bin/data.pak");
            Registration.RegisterUninstaller(info.ProductId, Entitlements.Get(info.ProductId), info, 1, "game");
            Assert.True(Shortcuts.TryCreateShortcuts(Entitlements.Get(info.ProductId), info, true));
            // The record now holds the two shortcut paths; they are kept here because the checks
            // after the delete need them.
            var shortcuts = InstalledGames.Get(info.ProductId).ShortcutLocations;
            Assert.Equal(2, shortcuts.Count);
            Assert.All(shortcuts, s => Assert.True(File.Exists(s)));
            var published = new List<object>();
            // Both message types go into one list, and the test checks only the total, two.
            Hub.Subscribe<InstallStateChangedMessage>(published.Add);
            Hub.Subscribe<GameDeletedMessage>(published.Add);

            // One call must clear everything asserted below.
            _uninstall.DeleteGame(info.ProductId);

            Assert.False(Directory.Exists(info.InstallDirectory));
            Assert.Null(Registry.LocalMachine.OpenSubKey(WindowsRegisterInstallation.UninstallRegistryLocation + "\\a"));
            Assert.All(shortcuts, s => Assert.False(File.Exists(s)));
            var record = InstalledGames.Get(info.ProductId);
            // The record stays in the store but is marked not installed, with its version cleared.
            Assert.False(record.Installed);
            Assert.Null(record.InstallVersion);
            Assert.Equal(2, published.Count);
        }

        [Fact]
        public void FilesTheManifestDoesNotListStay()
        {
            var info = Install("a", "1.0", "bin/data.pak");
            // save.dat sits beside the listed bin/data.pak but is not in the manifest, so it is
            // the only file left; bin stays because it still holds it.
            File.WriteAllText(Path.Combine(info.InstallDirectory, "bin", "save.dat"), "mine");
            _uninstall.DeleteGameFilesByManifest(info.ManifestData, info.InstallDirectory);
            Assert.Equal(new[] { Path.Combine(info.InstallDirectory, "bin", "save.dat") },
                Directory.GetFiles(info.InstallDirectory, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void RemoverIsPlacedWhereTheUninstallEntryPointsAndDataIsWiped()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OSDriver.AppRemoverLocation));
            // Copies the built remover from the test output folder to the app location, the source
            // the plug-in places the remover from.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(UninstallTests).Assembly.Location), "TwitchGameRemover.exe"), OSDriver.AppRemoverLocation);
            var info = Install("a", "1.0");
            // The remover is expected to land at the path that Constants derives from a game's
            // folder, which is the same file the uninstall command names.
            Assert.True(_uninstall.TryEnsureUninstallerExeInLibraryDir(OSDriver.GetPrimaryLibraryRoot()));
            Assert.True(File.Exists(Constants.GetUninstallerExePathFromGamePath(info.InstallDirectory)));

            // The copy runs alone by the entry's command, from another folder, up to its dialog.
            Registration.RegisterUninstaller(info.ProductId, Entitlements.Get(info.ProductId), info, 1, "game");
            var command = (string)Registry.LocalMachine.OpenSubKey(WindowsRegisterInstallation.UninstallRegistryLocation + "\\a").GetValue("UninstallString");
            // With a registry of its own, so that what it removes there stays out of this process's.
            var start = new ProcessStartInfo("mono", command) { UseShellExecute = false, WorkingDirectory = Root };
            // Mono keeps its emulated registry in files under this path, so the child process
            // reads and changes a separate registry.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            using (var remover = Process.Start(start))
            {
                // A remover still running after 10 seconds counts as having reached its dialog; an
                // early exit fails the assert, and a live one is killed.
                Assert.False(remover.WaitForExit(10000));
                remover.Kill();
            }

            // Read back through a fresh RegistryStorage after the wipe, so the check does not rest
            // on this instance's state.
            _storage.Put("MCP.Plugin.Library", "key", "value");
            _uninstall.DeleteDBDataFromDisk();
            Assert.Null(new RegistryStorage().Get("MCP.Plugin.Library", "key"));
        }
    }
}
