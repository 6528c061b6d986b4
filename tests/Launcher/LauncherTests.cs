/*
 * Runs the launcher services end to end: a game owned on the test server and published with
 * Publish is installed, registered, recorded, updated and launched, and launches are checked
 * against ownership, sign-in and developer entitlements. Install and StateAfterFullRefresh wrap
 * the calls the tests repeat; a launched game is found through the launched.txt it writes and then
 * killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.Entitlement.Services;
using Amazon.MCP.Plugin.PlatformServices_Windows.Models;
using Microsoft.Win32;
using Xunit;

namespace Tests.Launcher
{
    public class LauncherTests : LauncherFixture
    {
        private readonly ProductId _pid = new ProductId("prod-1");

        /// <summary>
        /// Installs or updates "prod-1" into the folder "game-one" under the primary library root.
        /// </summary>
        private Task<EInstallUpdateProductResult> Install(bool isUpdate = false) =>
            Launcher.InstallOrUpdateProduct(_pid, isUpdate, OSDriver.GetPrimaryLibraryRoot(), InstallDirectory("game-one"));

        /// <summary>
        /// Forces a full library refresh and reads the game's install state; the indexer throws if
        /// the refresh does not list the game.
        /// </summary>
        private async Task<EGameInstallState> StateAfterFullRefresh() =>
            (await Library.TryRefreshGamesListAsync(ELibraryRefreshType.Full)).Games[_pid].InstallState;

        [Fact]
        public async Task OwnedGameIsDownloadedSetUpRegisteredAndRecorded()
        {
            Server.Own("ent-1", "prod-1", "Game One");
            Publish("ent-1", "1.0");

            // A successful install must leave the files, one run of the set-up step, an uninstall
            // registry entry named after the product id, and an Installed state.
            Assert.Equal(EInstallUpdateProductResult.Success, await Install());

            var record = InstalledGames.Get(_pid);
            Assert.True(record.Installed);
            Assert.Equal("1.0", record.InstallVersion);
            Assert.True(File.Exists(Path.Combine(record.InstallDirectory, "bin", "game.exe")));
            Assert.Equal("ran\n", File.ReadAllText(Path.Combine(record.InstallDirectory, "setup.ran")));
            using (var entry = Registry.LocalMachine.OpenSubKey(WindowsRegisterInstallation.UninstallRegistryLocation + "\\prod-1"))
                Assert.Equal("Game One", entry.GetValue("DisplayName"));
            Assert.Equal(EGameInstallState.Installed, await StateAfterFullRefresh());

            // A new version on the server shows as an update, and a launch asks for it first.
            Publish("ent-1", "1.1");
            Assert.Equal(EGameInstallState.InstalledAndNeedsUpdate, await StateAfterFullRefresh());
            // An installed game that is behind the server's version is refused with
            // ProductOutOfDate until it is updated.
            Assert.Equal(ELaunchProductResult.ProductOutOfDate, await Launcher.LaunchProduct(_pid, null, false, true));
            Assert.Equal(EInstallUpdateProductResult.Success, await Install(true));
            Assert.Equal(EGameInstallState.Installed, await StateAfterFullRefresh());
        }

        [Fact]
        public async Task LaunchStartsTheGameAndLeavesItsCredentialsForFuelPump()
        {
            Server.Own("ent-1", "prod-1", "Game One");
            Publish("ent-1", "1.0");
            await Install();

            Assert.Equal(ELaunchProductResult.Success, await Launcher.LaunchProduct(_pid, new[] { "-extra" }, false, true));

            var launched = Path.Combine(InstallDirectory("game-one"), "launched.txt");
            // The game writes its file after it starts, so this polls up to 20 seconds for a
            // non-empty file.
            Assert.True(SpinWait(() => File.Exists(launched) && File.ReadAllText(launched).Length > 0));
            // The file holds "<pid> <args…>", for example "1234 -fromconfig -extra", so index 0 is
            // the process id.
            var written = File.ReadAllText(launched).Split(' ');
            using (var game = Process.GetProcessById(int.Parse(written[0])))
            {
                // The game is killed first; the stored credentials for its client id must still
                // carry its process id, its entitlement and an access token starting with "game-".
                game.Kill();
                var credentials = UserStorage.GetTwitchCredentialSet("game-client");
                Assert.Equal(game.Id, credentials.Pid);
                Assert.Equal("ent-1", credentials.Entitlement);
                Assert.StartsWith("game-", credentials.AccessToken);
            }
            // The configured argument comes before the caller's extra argument.
            Assert.Equal(new[] { "-fromconfig", "-extra" }, new[] { written[1], written[2] });
        }

        [Fact]
        public async Task GameTheUserDoesNotOwnIsNotEntitled()
        {
            // Published but not owned: both launch and install answer NotEntitled.
            Publish("ent-1", "1.0");
            Assert.Equal(ELaunchProductResult.NotEntitled, await Launcher.LaunchProduct(_pid, null, false, true));
            Assert.Equal(EInstallUpdateProductResult.NotEntitled, await Install());
        }

        [Fact]
        public async Task FailedRequestDoesNotLeaveTheLauncherBusy()
        {
            Server.Own("ent-1", "prod-1", "Game One");
            Login.InvalidateLogin();
            // With the login invalidated the launch throws.
            await Assert.ThrowsAnyAsync<Exception>(() => Launcher.LaunchProduct(_pid, null, false, true));

            Login.SetAuthTokens("access-2", "refresh-2");
            // After new tokens the same launcher answers NotInstalled, so the failed call did not
            // leave it busy.
            Assert.Equal(ELaunchProductResult.NotInstalled, await Launcher.LaunchProduct(_pid, null, false, true));
        }

        [Fact]
        public async Task DeveloperFolderIsUsedOnlyForDeveloperEntitlements()
        {
            Publish("ent-1", "1.0");
            // The published version folder already holds a compiled game, so it serves as the
            // developer folder.
            var developerDir = Path.Combine(Server.DataFolder, "products", "ent-1", "1.0");
            Server.Own("ent-1", "prod-1", "Game One");
            // For an entitlement not on the developer channel the developer folder is ignored and
            // the game is not installed.
            Assert.Equal(ELaunchProductResult.NotInstalled, await Launcher.LaunchProduct(_pid, null, false, true, developerDir));

            Server.Own("ent-2", "prod-2", "Game Two", SyncGoodsParser.DEV_CHANNEL);
            // For a developer-channel entitlement the game launches from that folder, and
            // launched.txt appears there, so it is also the game's working folder.
            Assert.Equal(ELaunchProductResult.Success, await Launcher.LaunchProduct(new ProductId("prod-2"), null, false, true, developerDir));
            var launched = Path.Combine(developerDir, "launched.txt");
            Assert.True(SpinWait(() => File.Exists(launched) && File.ReadAllText(launched).Length > 0));
            Process.GetProcessById(int.Parse(File.ReadAllText(launched).Split(' ')[0])).Kill();
        }

        /// <summary>
        /// Polls the condition for up to 20 seconds and returns false if it never holds.
        /// </summary>
        private static bool SpinWait(Func<bool> condition) => System.Threading.SpinWait.SpinUntil(condition, 20000);
    }
}
