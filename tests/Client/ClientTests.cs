using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Implementations;
using Amazon.MCP.Common.Messages;
using Autofac;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;
using Dratavo.Radium.Fuel;
using Dratavo.Radium.Fuel.Desktop.Adapters;
using Dratavo.Radium.Fuel.Desktop.Models;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Plugins;
using Dratavo.Radium.Plugins.Fuel;
using Dratavo.Radium.Utilities;
using Xunit;
using static Dratavo.Radium.Fuel.Desktop.Models.FuelGameInfo;

namespace Tests.Client
{
    /// <summary>
    /// Every test in this class shares one ClientFixture, so the plug-in load and sign-in happen
    /// once. Games that one test owns or installs stay in the library for the tests after it, so
    /// each test uses its own product ids.
    /// </summary>
    [Collection("Client")]
    public class ClientTests
    {
        private readonly ClientFixture _client;

        public ClientTests(ClientFixture client)
        {
            _client = client;
            // xUnit makes a new instance for each test, so clearing here limits every WaitFor to
            // events raised since this test began. Without it, a FuelGameInfosChanged left over
            // from the fixture's sign-in would satisfy a wait at once.
            _client.Clear();
        }

        /// <summary>
        /// Reads the adapter's current list without refreshing it, and gives null while the library
        /// lacks the id.
        /// </summary>
        private FuelGameInfo Game(string id) => _client.Fuel.GetGames().FirstOrDefault(g => g.ID == id);

        /// <summary>
        /// One refresh may end before the server's change is seen. So this asks for a refresh,
        /// polls up to 3 s for the game to appear and meet the condition, and repeats that for up
        /// to 30 s before failing the test.
        /// </summary>
        private FuelGameInfo RefreshedGame(string id, Func<FuelGameInfo, bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(() =>
            {
                _client.Fuel.RefreshProducts(false);
                return SpinWait.SpinUntil(() => Game(id) != null && condition(Game(id)), 3000);
            }, 30000));
            return Game(id);
        }

        private void SetInstallerExit(int code) => File.WriteAllText(Path.Combine(_client.Root, "exitcode.txt"), code.ToString());

        [Fact]
        public void PluginIsLoadedByThePluginManagerAndStartsTheCore()
        {
            // Exactly one plug-in is loaded from the test's bin folder, and it is the Fuel one.
            Assert.IsType<FuelPlugin>(PluginManager.Instance.Plugins.Single());
            Assert.NotNull(_client.Core.Resolve<ILauncherServices>());
            // The link commands are registered once the core is up.
            CommandProcessor.ProcessCommand($"{URICommands.Scheme}://{URICommands.Install}/unknown-game");
            // The server owns nothing called unknown-game, so a handled install link ends in a
            // NotEntitled install error carrying that id. That error proves the command was
            // registered.
            Assert.Equal(FuelLibraryInstallErrorType.NotEntitled,
                _client.WaitFor<FuelLibraryInstallErrorArgs>("FuelLibraryInstallError", e => e.ProductIdContext == "unknown-game").Type);
        }

        [Fact]
        public void SignInHandsTheFrontEndsTokensToTheCoreAndSignOutClearsThem()
        {
            var users = _client.Core.Resolve<ITwitchUserStoragePlugin>();
            // This is the access token the fixture's RequestRenewRefreshToken handler passes to
            // RefreshTokenRenewed. It shows that the core took the front end's token.
            Assert.Equal("frontend-access", users.User.AccessToken);
            Assert.Equal("Stand-in Player", users.User.DisplayName);

            ServiceProxy.Instance.Disconnect(false, "signed out");
            // Disconnecting removes the stored user at once.
            Assert.Null(users.User);
            ServiceProxy.Instance.Connect();
            // Reconnecting makes the core ask the front end for a token again, and the fixture
            // answers with the same pair.
            _client.WaitFor<RequestRenewRefreshTokenArgs>("RequestRenewRefreshToken", e => true);
            // Signing in starts a full refresh of the library.
            _client.WaitFor<FuelGameInfosChangedEventArgs>("FuelGameInfosChanged", e => true);
            Assert.Equal("frontend-access", users.User.AccessToken);
        }

        /// <summary>
        /// Same layout as the fixture's Install: a products/&lt;entitlement&gt;/&lt;version&gt;
        /// folder holding version.txt. Publishing 2.0 over an installed 1.0 makes the game need an
        /// update.
        /// </summary>
        private void Publish(string entitlementId, string version)
        {
            var folder = Path.Combine(_client.Server.DataFolder, "products", entitlementId, version);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "version.txt"), version);
        }

        [Fact]
        public void LibraryShowsOwnedGamesWithTheirStates()
        {
            _client.Server.Own("ent-snap", "snap", "Snap");
            // Owned but not installed gives the Install action; the condition only waits for the
            // game to appear.
            Assert.Equal(FuelLibraryInvokeType.Install, RefreshedGame("snap", g => true).InvokeType);

            _client.Install("ent-snap-2", "snap-2");
            // The record saved by Install reaches the view only after a refresh, so the wait is on
            // IsInstalled.
            Assert.Equal(FuelLibraryInvokeType.Launch, RefreshedGame("snap-2", g => g.IsInstalled).InvokeType);
            Publish("ent-snap-2", "2.0");
            Assert.Equal(FuelLibraryInvokeType.Update, RefreshedGame("snap-2", g => g.IsInstalledAndNeedsUpdate).InvokeType);
            // A downgrade clears the installed version, so that the game updates again.
            _client.Fuel.DowngradeLibraryItem("snap-2");
            // Read from the stored install record, not from the adapter's view of the game.
            Assert.Equal("", _client.Core.Resolve<IInstalledGamesPlugin>().Get(new ProductId("snap-2")).InstallVersion);
        }

        [Fact]
        public void InvokeInstallsUpdatesOrAsksAsTheStateRequires()
        {
            _client.Server.Own("ent-inv", "inv", "Inv");
            RefreshedGame("inv", g => true);
            // ExitResult's own encoding gives the code that the client decodes back into a
            // NotEntitled install error.
            SetInstallerExit(new ExitResult(EInstallUpdateProductResult.NotEntitled).ToExitCodeInt());

            // The view shows it installed, but it is not: the user is asked.
            _client.Fuel.TryInvokeProduct("inv", GameInstallState.Installed, GameRunningState.NotRunning);
            var query = _client.WaitFor<FuelLibraryQueryArgs>("FuelLibraryQuery", e => e.ProdIdContext == "inv");
            Assert.Equal(FuelLibraryQueryType.ProductNotInstalled, query.Type);

            // A yes installs it through the installer, whose exit code is read back.
            _client.Fuel.FuelLibraryQueryResponded(query.Type, "inv", true);
            var error = _client.WaitFor<FuelLibraryInstallErrorArgs>("FuelLibraryInstallError", e => e.ProductIdContext == "inv");
            Assert.Equal(FuelLibraryInstallErrorType.NotEntitled, error.Type);
            // Only the mode and the product id are checked; whatever follows the trailing space is
            // not.
            Assert.StartsWith("--mode InstallUpdate --productid inv ", File.ReadAllText(Path.Combine(_client.Root, "args.txt")));
        }

        [Fact]
        public void InstallerResultsReachTheLibrary()
        {
            _client.Install("ent-upd", "upd");
            Publish("ent-upd", "2.0");
            // Version 1.0 installed with 2.0 published makes the invocation an update.
            RefreshedGame("upd", g => g.IsInstalledAndNeedsUpdate);
            SetInstallerExit(new ExitResult(EInstallUpdateProductResult.CANCEL).ToExitCodeInt());

            _client.Fuel.TryInvokeProduct("upd", GameInstallState.InstalledAndNeedsUpdate, GameRunningState.NotRunning);
            Assert.Equal(FuelLibraryInstallErrorType.Cancelled, _client.WaitFor<FuelLibraryInstallErrorArgs>("FuelLibraryInstallError", e => e.ProductIdContext == "upd").Type);
            // The update run starts the installer in Verify mode.
            Assert.StartsWith("--mode Verify", File.ReadAllText(Path.Combine(_client.Root, "args.txt")));

            // A sign-in failure of the installer is a token failure the library can recover from.
            _client.Clear();
            SetInstallerExit(new ExitResult(EAppResult.FailNoAuth).ToExitCodeInt());
            _client.Fuel.TryInvokeProduct("upd", GameInstallState.InstalledAndNeedsUpdate, GameRunningState.NotRunning);
            Assert.Equal(FuelLibraryInstallErrorType.TokenRecoverableFailure, _client.WaitFor<FuelLibraryInstallErrorArgs>("FuelLibraryInstallError", e => e.ProductIdContext == "upd").Type);
        }

        [Fact]
        public void LaunchStartsTheGameWhoseRunningStateIsFollowed()
        {
            // fuel.json gives the game the client id game-client and the argument 30, so the sleep
            // copy lives 30 s unless killed.
            var info = _client.Install("ent-run", "run");
            RefreshedGame("run", g => g.IsInstalled);

            CommandProcessor.ProcessCommand($"{URICommands.Scheme}://{URICommands.Launch}/run");
            _client.WaitFor<FuelLaunchStatusChangedEventArgs>("FuelLaunchStatusChanged", e => e.LaunchStatus == FuelLaunchStatus.LaunchComplete);
            // The credentials issued for game-client carry the pid of the launched process, which
            // leads the test to the game.
            var credentials = _client.Core.Resolve<ITwitchUserStoragePlugin>().GetTwitchCredentialSet("game-client");
            using (var game = Process.GetProcessById(credentials.Pid))
            {
                try
                {
                    // The process's file is the sleep copy in the install folder, not some other
                    // program.
                    Assert.Equal(Path.Combine(info.InstallDirectory, "game"), game.MainModule.FileName);
                    Assert.True(RefreshedGame("run", g => g.IsRunning).IsRunning);
                }
                finally
                {
                    // Killed in finally so that a failing assertion does not leave the game
                    // running into later tests.
                    game.Kill();
                }
            }
            // After the kill, refreshes continue until the library reports the game stopped.
            Assert.False(RefreshedGame("run", g => !g.IsRunning).IsRunning);
        }

        [Fact]
        public void LaunchOfAGameTheUserDoesNotOwnStopsAtTheEntitlementGate()
        {
            // Files and record exist but the server grants no entitlement. Invoking the game as
            // Installed therefore ends in a launch error, not an install.
            _client.Install("ent-gate", "gate", owned: false);
            _client.Fuel.TryInvokeProduct("gate", GameInstallState.Installed, GameRunningState.NotRunning);
            Assert.Equal(FuelLibraryLaunchErrorType.NotEntitled, _client.WaitFor<FuelLibraryLaunchErrorArgs>("FuelLibraryLaunchError", e => e.ProductIdContext == "gate").Type);
        }

        [Fact]
        public void UninstallRunsTheRemoverAndShortcutsAreMade()
        {
            var info = _client.Install("ent-rem", "rem");
            RefreshedGame("rem", g => g.IsInstalled);
            _client.Fuel.CreateShortcutsForProduct("rem", true);
            // The shortcut paths come from the stored record; at least one of them must exist as a
            // file.
            var shortcuts = _client.Core.Resolve<IInstalledGamesPlugin>().Get(info.ProductId).ShortcutLocations;
            Assert.Contains(shortcuts, File.Exists);

            // Uninstalling runs the data remover the fixture copied to Fuel, which deletes the
            // install folder and every recorded shortcut.
            _client.Fuel.UninstallProduct("rem");
            Assert.False(RefreshedGame("rem", g => !g.IsInstalled).IsInstalled);
            Assert.False(Directory.Exists(info.InstallDirectory));
            Assert.DoesNotContain(shortcuts, File.Exists);
        }

        [Fact]
        public void MigrationReportsTheInstallersResult()
        {
            // A FailureTerminate exit from the installer is reported as Failed_Generic.
            SetInstallerExit(new ExitResult(EMigrationResult.FailureTerminate).ToExitCodeInt());
            _client.Fuel.Migrate();
            Assert.Equal(FuelMigrationStatus.Failed_Generic, _client.WaitFor<FuelMigrationCompleteArgs>("MigrationComplete", e => true).Result);
            Assert.StartsWith("--mode Migration", File.ReadAllText(Path.Combine(_client.Root, "args.txt")));
        }

        [Fact]
        public void ShutdownTellsTheCore()
        {
            var hub = new MessengerHub();
            var shutdowns = 0;
            hub.Subscribe<FuelShutdownMessage>(m => shutdowns++);
            var listener = new FuelListener();
            listener.AttachToHub(hub);
            // Disposing the listener publishes exactly one FuelShutdownMessage on the hub it was
            // attached to.
            listener.Dispose();
            Assert.Equal(1, shutdowns);
        }

        [Fact]
        public void ARefreshThatEndsBeforeItsCallerAwaitsItGivesItsResult()
        {
            // Continuations run at once here, so the refresh's clean-up runs before the await.
            var refresh = Task.Factory.StartNew(() => FuelGameLibrary.Instance.DoLibraryRefreshAsync(null, ELibraryRefreshType.Quick),
                CancellationToken.None, TaskCreationOptions.None, new InlineScheduler()).Unwrap();
            Assert.True(refresh.Result);
        }

        /// <summary>
        /// Runs each task synchronously on whichever thread queues or inlines it. Nothing ever
        /// waits in a queue, so there are no scheduled tasks to list.
        /// </summary>
        private class InlineScheduler : TaskScheduler
        {
            protected override void QueueTask(Task task) => TryExecuteTask(task);
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);
            protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
        }
    }
}
