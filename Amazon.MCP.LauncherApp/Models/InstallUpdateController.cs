/*
 * Runs the install or update flow for one game. Start checks sign-in, subscribes to window
 * messages, confirms the product is in the library (syncing entitlements once if it is not) and
 * then opens the main window at an install or update entry point. From then on, windows reach the
 * controller only through the messenger hub. Each subscribed handler forwards the request to the
 * library, entitlement or launcher service and publishes the outcome back as an outgoing message.
 * Every handler runs inside a wrapper that turns any exception into a shutdown. All exits go
 * through shutdownApp, which publishes one shutdown message carrying the exit code held in
 * _exitResult.
 */
using Equ;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Shell;
using Serilog;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.LauncherApp.Messages;
using Amazon.MCP.LauncherApp.UserInterface;
using Amazon.MCP.LauncherApp.Util;
using Amazon.MCP.Plugin.Download.Models;
using Amazon.MCP.Plugin.Download.Models.Enums;
using Amazon.MCP.Plugin.Launcher.Messages;
using Amazon.MCP.Plugin.Launcher.Models;
using Amazon.MCP.Plugin.Entitlement.Models;
using MCP.Common.Contracts.Manifest;

namespace Amazon.MCP.LauncherApp.Models
{
    /// <summary>
    /// This class manages Install and Update workflows.
    /// </summary>
    /// This class model's windows own Launcher App.  This class should own all communication with the backing plugins,
    /// the Launcher App UI, and all internal state management.
    ///
    /// Notes:
    /// * Ideally, the App Views (Window naming which will change shortly) should have no support for direct calls into
    ///   MCP Plugin Services and Interfaces.  Theses should be owned and invoked, only, by this class.
    /// * Because the windows are what has direct messaging support the UI Windows will directly message Messaging Hub.
    ///   * But when these messages need to be forwarded to backing plugins they should send the message to this class,
    ///   * and this class should forward the messages along to the underlying serves.
    ///     * This is being done for improved app consistency and debug-ability.
    public class InstallUpdateController
    {
        private const string LOG_ID = "[IUC]";

        /// <summary>
        /// Set once in Start, where it only chooses which entry point the main window opens with.
        /// </summary>
        public enum EMode
        {
            InstallGame,
            UpdateGame,
        }

        /// <summary>
        /// Service interfaces.
        /// </summary>
        private readonly ILibraryPlugin _library;

        /// <summary>
        /// Service handles supplied once by the constructor. The handlers below reach the library,
        /// the entitlement plugin and database, sign-in and the launcher only through these fields.
        /// </summary>
        private readonly ITwitchLoginPlugin _twitchLogin;
        private readonly IEntitlementPlugin _entitlement;
        private readonly IEntitlementsDatabase _entitlementDb;
        private readonly IMessengerHub _hub;
        private readonly IUiCore _uiCore;
        private readonly IInstallUpdateMainWindow _mainWindow;
        private readonly ILauncherServices _launcher;
        private readonly IShortcutManager _shortcutManager;
        private readonly IInstalledGamesPlugin _installedGames;
        private readonly IMetricsPlugin _metrics;

        ///
        /// Internal models
        ///

        /// <summary>
        /// Controls the mode by which the windows handle their content, and the overall flow of the application.
        /// This should generally be set from the CLI and will be static for the duration of an app instances lifecycle.
        /// </summary>
        public EMode Mode { get; private set; }

        /// <summary>
        /// Model representing the game the controller is currently operating against.
        /// </summary>
        public Game SelectedGame { get; set; } = null!;

        public List<Game> GameList { get; private set; } = new();

        /// <summary>
        /// Falls back from the title to the product id text, then to the literal "N/A". It reads
        /// SelectedGame without a null check, so a game must have been set first.
        /// </summary>
        public string SelectedGameName => SelectedGame.Title ?? SelectedGame.ProductId.Id ?? "N/A";

        /// <summary>
        /// Principled way to pass exit-code information back down to LauncherServices.  This should always be present and overridden during a shutdown.
        /// </summary>
        private ExitResult _exitResult = new(EAppResult.Success);

        private bool _loggedIn;

        /// <summary>
        /// Only stores the services. Nothing is checked or subscribed until Start runs.
        /// </summary>
        public InstallUpdateController(
            ILibraryPlugin library,
            IEntitlementPlugin entitlement,
            ITwitchLoginPlugin login,
            IUiCore uiCore,
            IMessengerHub hub,
            IInstallUpdateMainWindow mainWindow,
            ILauncherServices launcher,
            IShortcutManager shortcutManager,
            IInstalledGamesPlugin installedGamesPlugin,
            IEntitlementsDatabase entitlementDb,
            IMetricsPlugin metrics)
        {
            _library = library;
            _entitlement = entitlement;
            _twitchLogin = login;
            _hub = hub;
            _uiCore = uiCore;
            _mainWindow = mainWindow;
            _launcher = launcher;
            _shortcutManager = shortcutManager;

            _installedGames = installedGamesPlugin;
            _entitlementDb = entitlementDb;
            _metrics = metrics;
        }

        /// <summary>
        /// Initialize and start the install, update and/or repair workflow.
        /// </summary>
        public void Start(EMode mode,
            ProductId? productId = null,
            string[]? productArgs = null,
            bool productArgsIgnoreAppCfg = false,
            string? developerDir = null)
        {
            Log.Information($"{LOG_ID} InstallUpdateController.Start({mode},{productId},{productArgs})");

            // Mode is stored before any check, so it holds the requested mode even when Start ends
            // in an early shutdown.
            Mode = mode;

            // Normal operation for twitch launch protocol arguments
            wrapShutdownHandlers(() =>
            {
                // If we weren't at login then it means we don't have a refresh token and can't access the service anyway
                if (!_twitchLogin.IsLoggedIn())
                {
                    // The sign-in check comes before attachUIListeners, so a run without a session
                    // exits with FailNoAuth and never subscribes to window messages.
                    Log.Error($"No token for user, exiting with error");
                    shutdownApp(new ExitResult(EAppResult.FailNoAuth));
                    return;
                }

                // Sets up listeners for windows / UI events.
                attachUIListeners();

                // Make sure an id is passed.
                if (string.IsNullOrEmpty(productId?.Id))
                {
                    // A missing product id and an empty Id both end here. For example, productId
                    // null makes productId?.Id null, so IsNullOrEmpty is true and the exit result
                    // is FailInvalidOperation.
                    Log.Error($"productId must not be null");
                    shutdownApp(new ExitResult(EAppResult.FailInvalidOperation));
                    return;
                }

                // Check entitlement.
                if (_library.GetGame(productId) == null)
                {
                    // May need to reach out because goodToGames could have missed an update, or caught a bad time.
                    _entitlementDb.SyncGoods(new RetryCountPolicy(1)).Wait();

                    // This is the second lookup, made after a one-retry entitlement sync. Wait()
                    // blocks this thread and wraps any sync failure in an AggregateException,
                    // which wrapShutdownHandlers unwraps so handleShutdownException sees the
                    // original exception type.
                    if (_library.GetGame(productId) == null)
                    {
                        Log.Error($"Not entitled to game {productId}");
                        shutdownApp(new ExitResult(EAppResult.FailNotEntitledToProduct));
                        return;
                    }
                }

                // Mode only picks the window entry point: InstallGame opens with RunInstallCfg and
                // UpdateGame opens with RunUpdate. In both cases the window is opened through
                // _uiCore.Invoke.
                switch (Mode)
                {
                    case EMode.InstallGame:
                    {
                        _uiCore.Invoke(() =>
                            {
                                ShowMainWindow(EEntryPoint.RunInstallCfg, productId);
                            }
                        );

                        break;
                    }

                    case EMode.UpdateGame:
                    {
                        _uiCore.Invoke(() =>
                        {
                            ShowMainWindow(EEntryPoint.RunUpdate, productId);
                        });

                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Returns the login plugin's display name as is, with no sign-in check made here.
        /// </summary>
        public string GetUserName()
        {
            return _twitchLogin.GetDisplayName();
        }

        /// <summary>
        /// Shows the Main Installation / Update window directly.
        /// </summary>
        public void ShowMainWindow(EEntryPoint mode, ProductId? productId = null)
        {
            Log.Information($"{LOG_ID} InstallUpdateController.ShowMainWindow({mode},{productId})");

            // Activate hands the window its entry point and product before Show, so the window is
            // already set up for that flow when it appears.
            _mainWindow.Activate(mode, productId);
            
            _mainWindow.Show();
        }

        /// <summary>
        /// The following helper methods are required to catch all failures and invoke shutting down the application
        /// correctly.
        /// </summary>
        private async Task wrapAuthHandlersAsync(Func<Task> action)
        {
            // Async counterpart of wrapShutdownHandlers, used by the handlers started with
            // Task.Run. Nobody awaits those tasks, so catching here is what turns a failure into a
            // shutdown rather than a faulted task that goes unseen.
            try
            {
                try
                {
                    await action();
                }
                catch (AggregateException e)
                {
                    // Rethrows the inner exception with its original stack trace, so the type
                    // checks in handleShutdownException match the real cause rather than the
                    // AggregateException wrapper.
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            catch (Exception e)
            {
                handleShutdownException(e);
            }
        }
        
        /// <summary>
        /// Wrap any generic example esults into an exception.  The App has the concept of an ExitResult
        /// enum which the following handles on Exception type so anywhere in the pipeline we can return a
        /// non-specific type but the surrounding code will come up with a consistent rule by which they should
        /// exit the app.
        /// </summary>
        private void wrapShutdownHandlers(Action action)
        {
            // Any exception from action ends the app through handleShutdownException and is never
            // rethrown to the caller. Code after a wrapped call therefore still runs after a
            // failure.
            try
            {
                try
                {
                    action();
                }
                catch (AggregateException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            catch (Exception e)
            {
                handleShutdownException(e);
            }
        }
        
        /// <summary>
        /// Only publishes the shutdown request; it does not stop the process itself. An explicit
        /// result replaces the stored one. A null argument reuses whatever _exitResult already
        /// holds, which starts as Success.
        /// </summary>
        private void shutdownApp(ExitResult? explicitExitResult = null)
        {
            if (explicitExitResult != null)
            {
                _exitResult = explicitExitResult;
            }

            Log.Information($"{LOG_ID} InstallUpdateController.killApp() -- exitCode: '{_exitResult} ({_exitResult.ToExitCodeInt()})'");
            _hub.Publish(new FuelShutdownMessage(_exitResult.ToExitCodeInt()));
        }
        
        /// <summary>
        /// The first matching type decides the exit result. Both invalid-token exceptions map to
        /// FailInvalidRefreshToken, an entitlement failure maps to the install/update result
        /// FailNotEntitled, and any other exception exits with the generic Failure.
        /// </summary>
        private void handleShutdownException(Exception ex)
        {
            // Exceptions are checked in order of minimal scope exceptions to maximal scope ones.
            if (ex is NotLoggedInTwitchAuthException)
            {
               Log.Error(ex, "NotLoggedInTwitchAuthException exception encountered during operation, exiting with auth error");
               shutdownApp(new ExitResult(EAppResult.FailNoAuth));
               return;
            }

            if (ex is RefreshTokenInvalidTwitchAuthException)
            {
                Log.Error(ex, $"RefreshTokenInvalidTwitchAuthException exception encountered during operation, exiting with auth error");
                shutdownApp(new ExitResult(EAppResult.FailInvalidRefreshToken));
                return;
            }

            if (ex is InvalidTwitchAuthException)
            {
                Log.Error(ex, $"InvalidTwitchAuthException exception encountered during operation, exiting with auth error");
                shutdownApp(new ExitResult(EAppResult.FailInvalidRefreshToken));
                return;
            }

            if (ex is NotEntitledSdsException notEntitledSdsException)
            {
                Log.Error(ex,
                    $"NotEntitledSdsException failure : {notEntitledSdsException.EntitlementId}");
                shutdownApp(new ExitResult(EInstallUpdateProductResult.FailNotEntitled));
                return;
            }

            Log.Error(ex, $"Unknown failure during operation");
            shutdownApp(new ExitResult(EAppResult.Failure));
        }
        
        // Attaches UI Message listeners.
        private void attachUIListeners()
        {

            ///
            /// Fetching Data
            ///
            
            _hub.Subscribe<MsgFetchGameFromIdUIEvent>((msg) =>
            {
                // Fetch requests are answered through the callback carried in the message, not
                // through a reply message. The callback runs synchronously inside the wrapper, so
                // an exception thrown by the window's callback also shuts the app down.
                wrapShutdownHandlers(() =>
                {
                    Log.Information($"{LOG_ID} MsgFetchGameFromIdUIEvent [{msg?.ProductId}]");

                    var res = _library.GetGame(msg.ProductId);
                    msg.Callback.Invoke(res);
                });
            });

            _hub.Subscribe<MsgFetchGameInstallInfoFromIdUIEvent>((msg)=>
            {
                wrapShutdownHandlers(() =>
                {
                    Log.Information($"{LOG_ID} MsgFetchGameInstallInfoFromIdUIEvent [{msg?.ProductId}]");

                    var res = _library.GetGameInstallInfo(msg.ProductId);
                    msg.Callback.Invoke(res);
                });
            });
            
            
            ///
            /// Update State
            ///
            
            _hub.Subscribe<MsgBeginUpdateUIEvent>((msg) =>
            {
                wrapShutdownHandlers(() =>
                {
                    Log.Information($"{LOG_ID} MsgBeginUpdateUIEvent [{msg?.GameContext}]");
                    // Only records the game the window is working on; no service is called for
                    // this message.
                    SelectedGame = msg.GameContext;
                });
            });

            _hub.Subscribe<MsgCancelInstallUIEvent>((msg) =>
            {
                wrapShutdownHandlers(() =>
                {
                    Log.Information($"{LOG_ID} MsgCancelInstallUIEvent");
                    // Install and update cancels are forwarded as the same download cancel, with
                    // the controller as sender. The product id carried by the UI message is not
                    // read.
                    _hub.Publish(new MessageDownloadCancel(this));
                });
            });

            _hub.Subscribe<MsgCancelUpdateUIEvent>((msg) =>
            {
                wrapShutdownHandlers(() =>
                {
                    Log.Information($"{LOG_ID} MsgCancelUpdateUIEvent");
                    _hub.Publish(new MessageDownloadCancel(this));
                });
            });
            
            
            ///
            /// Shutdown
            ///
            
            _hub.Subscribe<MsgShutdownAppUIEvent>((msg) =>
            {
                wrapShutdownHandlers(() =>
                {
                    Log.Information($"{LOG_ID} MsgShutdownAppUIEvent");
                    // A non-success result from the window replaces the stored one, while a
                    // Success request keeps what was recorded earlier. For example, after a
                    // successful install the stored download result is used as the exit code.
                    if (!msg.ExitResult.IsAppSuccess())
                    {
                        _exitResult = msg.ExitResult;
                    }
                    
                    shutdownApp();
                });
            });

            /// Plug-in action calls.  The Install Update Controller should act as a buffer between the UI and
            /// Plugins, adding error handing, logging and forwarding to client UI where appropriate.
            
            _hub.Subscribe<MsgRetrieveManifestUIEvent>((msg) =>
            {
                Log.Information($"{LOG_ID} MsgRetrieveManifestUIEvent [{msg?.GameContext?.ProductId}]");
                
                async Task action()
                {
                    // When the product is absent from the entitlement database,
                    // MsgErrorGameNotEntitled tells listeners that the library data for this game
                    // is stale.
                    if (_entitlementDb.Get(msg.GameContext.ProductId) == null)
                    {
                        _hub.Publish(new MsgErrorGameNotEntitled(this, msg.GameContext));
                    }
                    
                    // This call will attempt to pull a manifest for the specified
                    // entitlement Id from Goods / Gems, and/or trigger detection
                    // of local product(s) of that entitlement.
                    var manifest = await _entitlement.DownloadManifestAsync(msg.GameContext.EntitlementId);
                    
                    // This will forward the manifest data to the app which
                    // will inform other component classes running in the app
                    // on state change
                    _hub.Publish(new MsgGameManifestUpdated(this,
                        msg.GameContext,
                        manifest, manifest?.ManifestData));
                };

                // The work runs on a pool thread so the hub subscriber returns at once. The
                // returned task is not kept, so wrapAuthHandlersAsync is the only place a manifest
                // or auth failure is handled.
                Task.Run(() => wrapAuthHandlersAsync(action));
            });

            _hub.Subscribe<MsgBeginDownloadAndInstallUIEvent>((msg) =>
            {
                Log.Information($"{LOG_ID} MsgBeginDownloadAndInstallUIEvent" +
                                $" [{msg?.GameContext}]");

                // SelectedGame is set on the publishing thread before the task starts, so the
                // action reads this request's product id.
                SelectedGame = msg.GameContext;

                async Task action()
                {
                    // IsUpdate and both directories are passed to the launcher unchanged. Whatever
                    // result comes back becomes the stored exit result.
                    var downloadResult = await _launcher.InstallOrUpdateProduct(SelectedGame.ProductId,
                        msg.IsUpdate, msg.RootInstallDir, msg.InstallDir);
                    
                    var message = $"Download and install event exited with result {downloadResult}";

                    // Cancelled is logged at information level like Success, but unlike Success it
                    // still ends the app below.
                    if (downloadResult == EInstallUpdateProductResult.Success ||
                        downloadResult == EInstallUpdateProductResult.Cancelled)
                    {
                        Log.Information(message);
                    }
                    else
                    {
                        Log.Error(message);
                    }
                    
                    _exitResult = new ExitResult(downloadResult);
                    
                    // If we've installed successfully, we stay running to let the user finish interacting with the app post-install.
                    if (downloadResult != EInstallUpdateProductResult.Success)
                    {
                        // Every result except Success shuts down with the download result as the
                        // exit code; for example, Cancelled exits with Cancelled's code. After
                        // Success the app stays open, and the stored Success is used when the
                        // window later asks to shut down.
                        shutdownApp(_exitResult);
                    }
                };

                Task.Run(() => wrapAuthHandlersAsync(action));
            });
            
            _hub.Subscribe<MsgCreateShortcutsUIEvent>((msg) =>
            {
                wrapShutdownHandlers(() =>
                {
                    // The launcher tells only of shortcuts it made; when it could not, the window is
                    // told here, so that the finished install does not wait on them.
                    if (!_launcher.TryCreateShortcutsForProduct(msg.GameContext.ProductId, msg.IncludeDesktop))
                    {
                        _hub.Publish(new MsgShortcutsCreated(this, msg.GameContext.ProductId));
                    }
                });
            });

            _hub.Subscribe<MsgReqGameRunStateUpdateUIEvent>((msg) =>
            {
                wrapShutdownHandlers(() =>
                {
                    // Publishes only when the live state differs from what the window reported.
                    // WasRunning false with IsRunning true sends MsgGameRunStateUpdated with true,
                    // while equal values send nothing, so the window hears only about transitions.
                    var isRunning = _launcher.IsRunning(msg.ProductIdContext);

                    if (isRunning != msg.WasRunning)
                    {
                        Log.Information($"{LOG_ID} MsgReqGameRunStateUpdateUIEvent CHANGE STATE {isRunning} [{msg?.ProductIdContext}]");
                        _hub.Publish(new MsgGameRunStateUpdated(this, msg.ProductIdContext, isRunning));
                    }
                });
            });
        }
    }

    /// <summary>
    /// Base for the messages the controller publishes back to the app, kept apart from the
    /// UI-originated messages deriving from MsgLauncherUIEventBase.
    /// </summary>
    public class MsgLauncherBase: TinyMessenger.TinyMessageBase
    {
        public MsgLauncherBase(object sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// This is fired back when the library data is invalid for the given entitlementId.  This could happen if we were
    /// exposed to an entitlement via the twitch entitlement service, and stale/absent data in the library.  The real
    /// fix for this is a Library Sync call whenever a twitch entitlement call is invoked, to make sure we are in sync
    /// but as a patch fix we'll send this message back so other parts of the code can handle this specific usecase.
    /// </summary>
    public class MsgErrorGameNotEntitled : MsgLauncherBase
    {
        public Game GameContext { get; }
        
        public MsgErrorGameNotEntitled(object sender, Game game) : base(sender)
        {
            GameContext = game;
        }
    }
    
    /// <summary>
    /// Indicates that a new web or local manifest for the selected game is
    /// available for consumption by the plugin.
    /// </summary>
    public class MsgGameManifestUpdated : MsgLauncherBase
    {
        public Game GameContext { get; private set; }
        public ManifestWithVersion ManifestWithVersion { get; private set; }
        /// <summary>
        /// The controller fills this from ManifestWithVersion.ManifestData, so it is null whenever
        /// the manifest download returned null.
        /// </summary>
        public Manifest ManifestContext { get; private set; }

        public MsgGameManifestUpdated(object sender, Game game, ManifestWithVersion manifestWithVersion,
            Manifest manifest) : base(sender)
        {
            GameContext = game;
            ManifestWithVersion = manifestWithVersion;
            ManifestContext = manifest;
        }
    }

    /// <summary>
    /// Sent only when the launcher's run state differs from the state the requesting window
    /// reported.
    /// </summary>
    public class MsgGameRunStateUpdated : MsgLauncherBase
    {
        public ProductId ProductId { get; private set; }
        public bool IsRunning { get; private set; }

        public MsgGameRunStateUpdated(object sender, ProductId productId, bool isRunning) : base(sender)
        {
            ProductId = productId;
            IsRunning = isRunning;
        }
    }
    
    /// <summary>
    /// Carries no data beyond its sender.
    /// </summary>
    public class MsgGameLaunched : MsgLauncherBase
    {
        public MsgGameLaunched(object sender) : base(sender)
        {
        }
    }
}
