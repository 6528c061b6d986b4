/*
 * Carries out one uninstall run chosen by mode and always ends the process itself. Start sends
 * single-game modes to UninstallGame and whole-machine modes to UninstallAll, and treats any
 * exception as a failure. Every outcome reaches killApp, which publishes a shutdown message
 * carrying an EUninstallResult and exits with that code, so nothing here returns to Main. Only the
 * GUI modes show TaskDialogs; GameSilent and All never prompt.
 */
using System;
using System.Linq;
using Amazon.MCP.Common.CommandLineParser;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Resources;
using Microsoft.WindowsAPICodePack.Dialogs;
using Serilog;

namespace MCP.App.ApplicationDataRemover
{
    public class UninstallController
    {
        private readonly IEntitlementsDatabase _entitlementDb;
        private readonly IUserLogDatabase _userLogDatabase;
        private readonly IMessengerHub _hub;
        private readonly IUninstallPlugin _uninstall;
        private readonly IInstalledGamesPlugin _installedGames;
        private readonly IMetricsPlugin _metrics;

        /// <summary>
        /// The constructor only stores the injected services. All work starts in Start.
        /// </summary>
        public UninstallController(
            IMessengerHub hub, 
            IUninstallPlugin uninstall,
            IEntitlementsDatabase entitlementDb,
            IUserLogDatabase userLogDatabase,
            IInstalledGamesPlugin installedGames,
            IMetricsPlugin metrics
        )
        {
            this._uninstall = uninstall;
            this._hub = hub;
            this._entitlementDb = entitlementDb;
            this._userLogDatabase = userLogDatabase;
            this._installedGames = installedGames;
            this._metrics = metrics;
        }

        /// <summary>
        /// productId is read only by the Game modes, and a null id there ends as a Failed exit.
        /// </summary>
        public void Start(AppDataRemoverArgs.Modes mode, ProductId productId = null)
        {
            Log.Information($"[UNI] Start({mode},{productId})");
            try
            {
                switch (mode)
                {
                    case AppDataRemoverArgs.Modes.GameSilent:
                    case AppDataRemoverArgs.Modes.Game:
                        UninstallGame(productId, mode);
                        break;
                    case AppDataRemoverArgs.Modes.All:
                    case AppDataRemoverArgs.Modes.AllWithConfirm:
                        // Both All modes share this case, and only AllWithConfirm asks first.
                        // Declining breaks out of the switch to the final killApp, so a declined
                        // wipe deletes nothing and exits with Success.
                        if (mode == AppDataRemoverArgs.Modes.AllWithConfirm)
                        {
                            var dialog = new TaskDialog()
                            {
                                Caption = UIStrings.UNINST_ConfirmTitle,
                                InstructionText = UIStrings.UNINST_ConfirmMsg,
                                Icon = TaskDialogStandardIcon.Warning,
                                StandardButtons = TaskDialogStandardButtons.Yes | TaskDialogStandardButtons.Cancel,
                            };
                            if (dialog.Show() != TaskDialogResult.Yes)
                            {
                                break;
                            }
                        }
                        UninstallAll();
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception, including the ArgumentException for a missing product id, is
                // logged, counted as a failure and exits with Failed. Because killApp never
                // returns, the Success exit below runs only when nothing threw and no earlier exit
                // happened.
                Log.Error(e, $"Exception encountered during uninstall '{e.Message}'");
                _metrics.AddCounter($"Uninstall:{mode.ToString()}", MetricStrings.METRIC_Failure);
                killApp(EUninstallResult.Failed);
            }
            killApp(EUninstallResult.Success);
        }


        private void UninstallGame(ProductId productId, AppDataRemoverArgs.Modes mode)
        {
            // GUI mode covers every single-game mode except GameSilent.
            bool guiMode = mode != AppDataRemoverArgs.Modes.GameSilent;

            Log.Information($"[UNI] UninstallGame({productId})");
            if (productId?.Id == null)
            {
                throw new ArgumentException("No product ID provided");
            }

            var game = _installedGames.Get(productId);
            // Using ?. together with == true sends a missing record (null) and a record not marked
            // installed to the same else branch.
            if (game?.Installed == true)
            {
                // A mismatched id is only logged. The uninstall continues with the requested
                // productId.
                if (game.ProductId != productId)
                {
                    Log.Error($"Product id mismatch in installed game DB. Expected: {productId}, encountered: {game.ProductId}");
                }

                var gameTitle = game.ProductTitle;
                // If the installed record has no title, the entitlement database title is used.
                // The title can still end up null, and later code then picks the no-title strings.
                if (string.IsNullOrEmpty(gameTitle))
                {
                    gameTitle = _entitlementDb.Get(productId)?.ProductTitle;
                }

                if (guiMode)
                {
                    if (!PromptUserToUninstall(gameTitle, game.InstallDirectory))
                    {
                        _metrics.AddCounter($"Uninstall:{mode.ToString()}", MetricStrings.METRIC_Cancel, MetricStrings.PIVOT_ProductId, productId.Id);
                        killApp(EUninstallResult.Cancelled);
                        return;
                    }
                }

                // The loop re-checks after each Retry. Cancel exits with Cancelled and silent mode
                // exits with Failed_IsRunning, both through killApp, which does not return. So
                // DeleteGame is reached only after the game is no longer running.
                while (_uninstall.IsRunning(productId))
                {
                    if (guiMode)
                    {
                        var dialog = new TaskDialog()
                        {
                            Caption = UIStrings.UNINST_GameRunningTitle,
                            InstructionText = string.Format(UIStrings.UNINST_GameRunningMsg, gameTitle),
                            Icon = TaskDialogStandardIcon.Error,
                            StandardButtons = TaskDialogStandardButtons.Cancel | TaskDialogStandardButtons.Retry,
                        };
                        if (dialog.Show() == TaskDialogResult.Cancel)
                        {
                            _metrics.AddCounter($"Uninstall:{mode.ToString()}", MetricStrings.METRIC_Cancel, MetricStrings.PIVOT_ProductId, productId.Id);
                            killApp(EUninstallResult.Cancelled);
                        }
                    }
                    else
                    {
                        _metrics.AddCounter($"Uninstall:{mode.ToString()}", MetricStrings.METRIC_Failure);
                        killApp(EUninstallResult.Failed_IsRunning);
                    }
                }

                _uninstall.DeleteGame(productId);

                _metrics.AddCounter($"Uninstall:{mode.ToString()}", MetricStrings.METRIC_Success, MetricStrings.PIVOT_ProductId, productId.Id);
                // With title "Foo", the message reads "Foo was successfully uninstalled.". An
                // empty title picks the generic string, which has no placeholder, so the null
                // argument is ignored.
                var message = string.Format(string.IsNullOrEmpty(gameTitle) ? UIStrings.UNINST_SuccessMsgNoGameTitle : UIStrings.UNINST_SuccessMsg, gameTitle);
                if (guiMode)
                {
                    var dialog = new TaskDialog()
                    {
                        Caption = UIStrings.UNINST_SuccessTitle,
                        InstructionText = message,
                        Icon = TaskDialogStandardIcon.Information,
                        StandardButtons = TaskDialogStandardButtons.Ok,
                    };
                    dialog.Show();
                }
            }
            else 
            {
                // A record whose Installed flag is false counts METRIC_UninstallNotInstalled, and
                // no record at all counts METRIC_UninstallInfoMissing. In both cases the product's
                // uninstaller OS link is removed before the Failed exit, even in silent mode.
                _metrics.AddCounter($"Uninstall:{mode.ToString()}", game != null ? MetricStrings.METRIC_UninstallNotInstalled : MetricStrings.METRIC_UninstallInfoMissing, MetricStrings.PIVOT_ProductId, productId.Id);
                _uninstall.DeleteUninstallerOSLink(productId);
                if (guiMode)
                {
                    var dialog = new TaskDialog()
                    {
                        Caption = UIStrings.UNINST_ErrorUnrecognizedTitle,
                        InstructionText = string.Format(UIStrings.UNINST_ErrorUnrecognizedMsg, productId),
                        Icon = TaskDialogStandardIcon.Warning,
                        StandardButtons = TaskDialogStandardButtons.Ok,
                    };
                    dialog.Show();
                }
                killApp(EUninstallResult.Failed);
            }
        }

        /// <summary>
        /// Deletes every listed installed game, then removes each user, and removes database data
        /// from disk only last, after both lists have been read. An exception at any step skips the
        /// remaining steps, and Start then reports Failed. The success counter is always named for
        /// All, also when the run came from AllWithConfirm.
        /// </summary>
        private void UninstallAll()
        {
            Log.Information("[UNI] UninstallAll()");

            var installedGames = _installedGames.All(1000);
            foreach (var game in installedGames)
            {
                _uninstall.DeleteGame(game.ProductId);
            }

            var usersToCleanup = _userLogDatabase.AllUsers();

            foreach (var user in usersToCleanup)
            {
                _uninstall.RemoveUser(user);
            }

            _uninstall.DeleteDBDataFromDisk();

            _metrics.AddCounter($"Uninstall:{AppDataRemoverArgs.Modes.All.ToString()}", MetricStrings.METRIC_Success);
        }

        /// <summary>
        /// Publishes the shutdown message with the result code first so subscribers see it, then
        /// exits the process. Callers never get control back.
        /// </summary>
        private void killApp(EUninstallResult exitCode)
        {
            Log.Information("[UNI] killApp()");
            _hub.Publish(new FuelShutdownMessage((int)exitCode));
            Environment.Exit((int)exitCode);
        }

        /// <summary>
        /// Returns true only when the user picks Yes; Cancel or closing the dialog returns false.
        /// With a title, the caption and message are formatted with the title and install
        /// directory. Without one, generic strings are used and installDir is not shown.
        /// </summary>
        private static bool PromptUserToUninstall(string gameTitle, string installDir)
        {
            Log.Information("[UNI] PromptUserToUninstall()");
            bool hasTitle = !string.IsNullOrEmpty(gameTitle);
            var caption = hasTitle ? string.Format(UIStrings.UNINST_PromptTitle, gameTitle) : UIStrings.UNINST_PromptTitleNoGameTitle;
            var instruction = hasTitle ? string.Format(UIStrings.UNINST_PromptMsg, gameTitle, installDir) : UIStrings.UNINST_PromptMsgNoGameTitle;

            var dialog = new TaskDialog()
                                    {
                                        Caption = caption,
                                        Icon = TaskDialogStandardIcon.Warning,
                                        InstructionText = instruction,
                                        StandardButtons = TaskDialogStandardButtons.Yes | TaskDialogStandardButtons.Cancel,
                                    };
            return dialog.Show() == TaskDialogResult.Yes;
        }
    }
}
