/*
 * Drives the installer's InstallUpdateController end to end over the fixture's real plug-ins and
 * test server, with a window that only records what it is asked to show. The controller's shutdown
 * messages go through a hub wrapper that stores their exit codes in a blocking queue instead of
 * ending the process. Each test starts the controller in some state (signed out, no product id,
 * unowned game, owned game), optionally plays the window's part by publishing UI events on the
 * shared hub, then waits for the exit code with NextExitCode or checks the recorded window calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.LauncherApp.Messages;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.LauncherApp.UserInterface;
using Amazon.MCP.Plugin.Entitlement;
using Amazon.MCP.Plugin.Entitlement.Messages;
using Amazon.MCP.Plugin.Entitlement.Services;
using Amazon.MCP.Plugin.Launcher.Messages;
using Tests.Download;
using Tests.Launcher;
using TinyMessenger;
using Xunit;

namespace Tests.Installer
{
    /// <summary>
    /// The installer's controller as the helper's container joins it, over the real plug-ins and
    /// the stand-in server; the window only records what it is asked to show.
    /// </summary>
    public class InstallerTests : LauncherFixture
    {
        /// <summary>
        /// Runs UI work at once on the calling thread, so window calls made during Start are
        /// already recorded when Start returns.
        /// </summary>
        private class InlineUiCore : IUiCore
        {
            public void Invoke(Action action) => action();
        }

        /// <summary>
        /// Activate records the mode and the product id, for example "RunUpdate prod-1", and Show
        /// records "Show"; errors, hiding and position are ignored.
        /// </summary>
        private class RecordedWindow : IInstallUpdateMainWindow
        {
            public List<string> Shown { get; } = new List<string>();
            public void Activate(EEntryPoint mode, ProductId productId = null) => Shown.Add($"{mode} {productId?.Id}");
            public void Show() => Shown.Add("Show");
            public void DisplayError(string msg, string title) { }
            public void Hide() { }
            public void GetPos(out int x, out int y) { x = y = 0; }
        }

        /// <summary>
        /// The fixture's hub, except that the controller's shutdown, which ends the helper, is only
        /// recorded: on the shared hub it would stop the download plug-in's process-wide hash
        /// verifier under the tests that follow.
        /// </summary>
        private class ShutdownRecordingHub : IMessengerHub
        {
            /// <summary>
            /// The fixture's shared hub; every message except FuelShutdownMessage is passed to it
            /// unchanged.
            /// </summary>
            private readonly IMessengerHub _hub;
            public ShutdownRecordingHub(IMessengerHub hub) { _hub = hub; }
            /// <summary>
            /// A blocking queue, so a test can wait with a timeout for a shutdown published from
            /// another thread.
            /// </summary>
            public BlockingCollection<int> ExitCodes { get; } = new BlockingCollection<int>();

            public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage =>
                _hub.Subscribe(deliveryAction);

            public void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken) where TMessage : class, ITinyMessage =>
                _hub.Unsubscribe<TMessage>(subscriptionToken);

            public void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage
            {
                // The shutdown is recorded and not forwarded, so the shared hub never sees it.
                if (message is FuelShutdownMessage shutdown)
                    ExitCodes.Add(shutdown.ExitCode);
                else
                    _hub.Publish(message);
            }
        }

        private readonly ProductId _pid = new ProductId("prod-1");
        private readonly RecordedWindow _window = new RecordedWindow();
        /// <summary>
        /// The same queue as the wrapper's ExitCodes, kept so tests can read it after construction.
        /// </summary>
        private readonly BlockingCollection<int> _exitCodes;
        private readonly InstallUpdateController _controller;

        public InstallerTests()
        {
            var hub = new ShutdownRecordingHub(Hub);
            _exitCodes = hub.ExitCodes;
            // The controller is given the recording wrapper while the entitlement plug-in and the
            // rest use the shared Hub, so only shutdowns the controller publishes are captured.
            _controller = new InstallUpdateController(Library, new EntitlementPlugin(new ReloggableAmazonSoftwareDistributionService(Login), Hub, new[] { 0 }),
                Login, new InlineUiCore(), hub, _window, Launcher, null, InstalledGames, Entitlements, new RecordedMetrics());
        }

        private int NextExitCode()
        {
            // Waits up to 60 seconds for the next exit code and fails the test with "no shutdown"
            // if none comes.
            Assert.True(_exitCodes.TryTake(out var code, 60000), "no shutdown");
            return code;
        }

        private Game StartOwned(InstallUpdateController.EMode mode = InstallUpdateController.EMode.InstallGame)
        {
            // Marks the game owned on the server before Start so the controller's entitlement sync
            // finds it; the library entry is read afterwards.
            Server.Own("ent-1", "prod-1", "Game One");
            _controller.Start(mode, _pid);
            return Library.GetGame(_pid);
        }

        /// <summary>
        /// Publishes what the window sends when the user starts an install, into the folder
        /// "game-one" under the primary library root.
        /// </summary>
        private void BeginInstall(Game game) =>
            Hub.Publish(new MsgBeginDownloadAndInstallUIEvent(this, game, false, OSDriver.GetPrimaryLibraryRoot(), InstallDirectory("game-one")));

        [Fact]
        public void SignedOutUserExitsBeforeAnyWindow()
        {
            Login.InvalidateLogin();
            _controller.Start(InstallUpdateController.EMode.InstallGame, _pid);

            // A signed-out user must exit with the no-auth code before any window is activated or
            // shown.
            Assert.Equal(new ExitResult(EAppResult.FailNoAuth).ToExitCodeInt(), NextExitCode());
            Assert.Empty(_window.Shown);
        }

        [Fact]
        public void MissingProductIdExitsAsInvalidOperation()
        {
            // Start without a product id must exit as an invalid operation, again before any
            // window.
            _controller.Start(InstallUpdateController.EMode.InstallGame);

            Assert.Equal(new ExitResult(EAppResult.FailInvalidOperation).ToExitCodeInt(), NextExitCode());
            Assert.Empty(_window.Shown);
        }

        [Fact]
        public void UnownedGameIsRefusedAfterOneSync()
        {
            // Nothing is owned on the server here, so the sync finds no entitlement for "prod-1".
            _controller.Start(InstallUpdateController.EMode.InstallGame, _pid);

            Assert.Equal(new ExitResult(EAppResult.FailNotEntitledToProduct).ToExitCodeInt(), NextExitCode());
            // Exactly one SyncGoods request: the controller syncs once and then gives up rather
            // than retrying.
            Assert.Single(Server.Requests, r => r.EndsWith("EntitlementService/SyncGoods"));
            Assert.Empty(_window.Shown);
        }

        [Fact]
        public void GameBoughtSinceTheLastSyncOpensTheChosenFlow()
        {
            // UpdateGame mode must open the window in the RunUpdate flow, and no exit code may be
            // produced.
            StartOwned(InstallUpdateController.EMode.UpdateGame);

            Assert.Equal(new[] { "RunUpdate prod-1", "Show" }, _window.Shown);
            Assert.Empty(_exitCodes);
        }

        [Fact]
        public void FetchesAnswerThroughTheirCallbacks()
        {
            StartOwned();
            Game game = null;
            // info starts non-null so that Assert.Null proves the callback ran and answered null
            // for a game that is not installed.
            GameInstallInfo info = new GameInstallInfo();

            Hub.Publish(new MsgFetchGameFromIdUIEvent(this, _pid, g => game = g));
            Hub.Publish(new MsgFetchGameInstallInfoFromIdUIEvent(this, _pid, i => info = i));

            Assert.Equal("Game One", game.Title);
            Assert.Null(info);
        }

        [Fact]
        public void InstallCancelledFromTheWindowStopsTheDownloadAndExitsAsCancelled()
        {
            var game = StartOwned();
            // A version must be on the server for the download to begin.
            Publish("ent-1", "1.0");
            // What the window does when the user confirms its close during the install.
            Hub.Subscribe<MessageDownloadingManifestStarted>(m =>
            {
                Hub.Publish(new MessageDownloadCancel(this));
                Hub.Publish(new MsgShutdownAppUIEvent(this, new ExitResult(EInstallUpdateProductResult.CANCEL)));
            });
            BeginInstall(game);

            // The window asked for CANCEL, yet the exit code expected is the Cancelled result's
            // code.
            var cancelled = new ExitResult(EInstallUpdateProductResult.Cancelled).ToExitCodeInt();
            Assert.Equal(cancelled, NextExitCode());
            // The download stops as well, and ends with the same result.
            Assert.Equal(cancelled, NextExitCode());
        }

        [Fact]
        public void FinishedInstallStaysOpenUntilTheWindowClosesWithItsResult()
        {
            var game = StartOwned();
            Publish("ent-1", "1.0");
            var ready = new ManualResetEventSlim();
            Hub.Subscribe<MessageLaunchGameReady>(m => ready.Set());
            BeginInstall(game);

            // Waits up to 60 seconds for the install to report the game ready, then checks for
            // half a second that no exit code appeared, so the controller keeps running after the
            // install.
            Assert.True(ready.Wait(60000));
            Assert.False(_exitCodes.TryTake(out _, 500));
            // The window's plain success leaves the install's own result as the exit code.
            Hub.Publish(new MsgShutdownAppUIEvent(this, new ExitResult(EAppResult.Success)));
            // The window's Success does not replace the install's result; the exit code is the
            // install's Success code.
            Assert.Equal(new ExitResult(EInstallUpdateProductResult.Success).ToExitCodeInt(), NextExitCode());
        }

        [Fact]
        public void WindowClosedBeforeInstallingExitsWithItsResult()
        {
            StartOwned();
            // Closed before any install began, the window's own CANCEL result is the exit code,
            // unlike the cancelled install above.
            Hub.Publish(new MsgShutdownAppUIEvent(this, new ExitResult(EInstallUpdateProductResult.CANCEL)));

            Assert.Equal(new ExitResult(EInstallUpdateProductResult.CANCEL).ToExitCodeInt(), NextExitCode());
        }
    }
}
