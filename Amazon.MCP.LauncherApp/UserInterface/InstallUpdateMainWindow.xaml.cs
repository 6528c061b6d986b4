/*
 * Hosts one frame that swaps between five pages, each built lazily on first use: install
 * configuration, install progress, install complete, update progress and update complete.
 * Callbacks from those pages drive navigation and set the exit result. Activate is the entry call.
 * It waits on the dispatcher until the window is loaded, creates the message-box overlay, replays
 * any error raised earlier and opens the first page for the entry point. _state records the
 * current screen, and window_Closing reads it to decide whether to ask for confirmation, set a
 * cancel result or publish the shutdown message carrying _exitCode.
 */
using Amazon.MCP.Common;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.LauncherApp.Messages;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.LauncherApp.UserInterface.Dialogs;
using Amazon.MCP.LauncherApp.Util;
using Amazon.MCP.Plugin.Launcher.Messages;
using Amazon.MCP.Plugin.UiCore.Model;

using Equ;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Amazon.MCP.LauncherApp.UserInterface
{
    public partial class InstallUpdateMainWindow : Window, System.ComponentModel.INotifyPropertyChanged, IInstallUpdateMainWindow
    {
        /// <summary>
        /// Screens and phases recorded by SetState. Only some of them change how closing behaves:
        /// the config and update-needed screens set a cancel result, the two progress screens ask
        /// first, and ShuttingdownApp stops a second shutdown publish.
        /// </summary>
        public enum EState
        {
            AwaitingInit,
            ShowingInstallConfigUI,
            ShowingInstallProgressUI,
            ShowingInstallCompleteUI,
            ShowingUpdateNeededUI,
            ShowingUpdateProgressUI,
            ShowingUpdateCompleteUI,
            Finished,
            ClosingApp,
            ShuttingdownApp
        }

        private const string LOG_ID = "[IUW]";


        /// <summary>
        /// The config argument is accepted but not kept in a field.
        /// </summary>
        public InstallUpdateMainWindow(
            IAppConfigPlugin                config,
            IMessengerHub                   hub,
            IProcessLauncher                processLauncher,
            IOSDriver                       osDriver,
            GameImageProvider               gameImages
          )
        {
            // Only the Lazy factories are created here, and they read _hub, _osDriver and
            // _gameImages when a page is first requested. That happens after the assignments
            // below, so calling this first is harmless.
            configurePages();
            _hub            = hub;
            _processLauncher= processLauncher;
            _gameImages     = gameImages;
            _osDriver       = osDriver;

            InitializeComponent();
            SetTitle(UIStrings.WND_DefaultTitle);

            // ThreadException is a static event and would keep this window reachable. The Closed
            // handler removes the subscription when the window goes away.
            System.Windows.Forms.Application.ThreadException += handleUnhandledException;
            Closed += delegate { System.Windows.Forms.Application.ThreadException -= handleUnhandledException; };
        }

        public void SetTitle(string newTitle)
        {
            Title = newTitle;
        }

        private void configurePages()
        {
            // Each page is created and wired once, on the first .Value read during navigation. The
            // "x = x + handler" form combines delegates, so any handler the page set itself is
            // kept.
            _installConfigPage = new Lazy<InstallConfigPage>(() =>
            {
                var iCfgPage = configurePage(new InstallConfigPage(_hub, _osDriver));
                // The config page hands over the chosen game, install path and desktop-shortcut
                // flag, which become the arguments of the install progress screen.
                iCfgPage.OnContinue = iCfgPage.OnContinue + ((Amazon.MCP.Common.Contracts.Game g, string l, bool ds) => NavigateToInstallProgressUI(g.ProductId, l, ds));
                iCfgPage.OnCancel = iCfgPage.OnCancel + (() => Close());
                return iCfgPage;
            });

            _installProgressPage = new Lazy<InstallProgressPage>(() =>
            {
                var iPgPage = configurePage(new InstallProgressPage(this, _hub, _gameImages));
                // Page percentages go straight to the taskbar indicator through
                // handleGameInstallPctChanged.
                iPgPage.OnOverallPctProgressChanged = iPgPage.OnOverallPctProgressChanged + handleGameInstallPctChanged;
                iPgPage.OnMinimized = iPgPage.OnMinimized + delegate { this.WindowState = System.Windows.WindowState.Minimized; };
                iPgPage.OnPauseStateChanged = iPgPage.OnPauseStateChanged + SetDownloadProgressPaused;
                iPgPage.OnCancelRequest = iPgPage.OnCancelRequest + (() => Close());
                iPgPage.OnGameReady = iPgPage.OnGameReady + NavigateToInstallCompleteUI;
                return iPgPage;
            });

            _installCompletePage = new Lazy<InstallCompletePage>(() =>
            {
                var iCmpPage = configurePage(new InstallCompletePage(this, _hub, _gameImages));
                // COMPLETE_LAUNCH is set before Close. window_Closing does not list
                // ShowingInstallCompleteUI, so it leaves the result alone and publishes it.
                iCmpPage.OnLaunch = iCmpPage.OnLaunch + ((ProductId pid) => { _exitCode = new ExitResult(EInstallUpdateProductResult.COMPLETE_LAUNCH); Close(); });
                // Closes with whatever _exitCode already holds, which is SUCCESS unless another
                // path changed it.
                iCmpPage.OnBackToLibrary = iCmpPage.OnBackToLibrary + (() => Close());
                return iCmpPage;
            });

            _updateProgressPage = new Lazy<UpdateProgressPage>(() =>
            {
                var uPgPage = configurePage(new UpdateProgressPage(_hub, _gameImages));
                uPgPage.OnOverallPctProgressChanged = uPgPage.OnOverallPctProgressChanged + handleGameInstallPctChanged;
                uPgPage.OnMinimized = uPgPage.OnMinimized + delegate { this.WindowState = System.Windows.WindowState.Minimized; };
                uPgPage.OnPauseStateChanged = uPgPage.OnPauseStateChanged + SetDownloadProgressPaused;
                uPgPage.OnCancelRequest = uPgPage.OnCancelRequest + (() => Close());
                uPgPage.OnGameReady = uPgPage.OnGameReady + ((product, launchOnComplete) => 
                {
                    // The state moves to ClosingApp before Close so that window_Closing does not
                    // treat this as a user quit during an update and ask for confirmation.
                    if (launchOnComplete)
                    {
                        _exitCode = new ExitResult(EInstallUpdateProductResult.COMPLETE_LAUNCH);
                        SetState(EState.ClosingApp);
                        Close();
                    }
                    else
                    {
                        NavigateToUpdateCompleteUI(product);
                    }
                });
                return uPgPage;
            });

            _updateCompletePage = new Lazy<UpdateCompletePage>(() =>
            {
                var uCmpPage = configurePage(new UpdateCompletePage(_hub, _gameImages));
                uCmpPage.OnLaunch = uCmpPage.OnLaunch + ((ProductId pid) => { _exitCode = new ExitResult(EInstallUpdateProductResult.COMPLETE_LAUNCH); Close(); });
                uCmpPage.OnBackToLibrary = uCmpPage.OnBackToLibrary + (() => Close());
                return uCmpPage;
            });
        }

        /// <summary>
        /// Wiring shared by every page. A left-button press anywhere on the page drags the window,
        /// and any error the page reports is logged, sets FAILED and closes without asking.
        /// </summary>
        private T configurePage<T>(T page) where T : PageCustom
        {
            page.MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            };

            page.OnError += (title, msg, fatal) =>
            {
                Serilog.Log.Error("Fatal error: {0}/{1}", title, msg);
                _exitCode = new ExitResult(EInstallUpdateProductResult.FAILED);
                CloseWithoutConfirmation();
            };
            return page;
        }

        /// <summary>
        /// Callers may arrive before the window is loaded, so the work is queued on the dispatcher.
        /// If the window still isn't loaded when the work runs, the call is repeated from the
        /// Loaded event with the same arguments.
        /// </summary>
        public void Activate(EEntryPoint mode, ProductId productId)
        {
            Serilog.Log.Information("{0} Activate({1},{2})", LOG_ID, mode, productId);
            //we might get called before the layout/loading thread runs, and before this.Dispatcher is initialized.
            //GET-678 when the dispatch thread is busy, the dispatch invoke may occasionally be processed before initialization, resulting in null ref (dispatch is null)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // in the odd case that this.Dispatcher exists but the window is not yet loaded, delay until loaded
                if (!IsLoaded)
                {
                    Loaded += (s, e) => Activate(mode, productId);
                    return;
                }

                // The overlay container only exists from here on. DisplayError calls made earlier
                // were stored in _pendingErrorMsg and are shown now, then cleared.
                _msgBoxes = new MessageBoxContainer(grdMessageBoxOverlay);
                _pendingErrorMsg?.Invoke();
                _pendingErrorMsg = null;

                _mode = mode;

                startEventListeners();

                // Any other entry point opens no page, and the state stays AwaitingInit.
                switch (mode)
                {
                    case EEntryPoint.RunInstallCfg:
                        // This runs inside the dispatcher callback, so the exception is raised on
                        // the UI thread and does not reach the code that called Activate.
                        if (productId == null) throw new ArgumentException("productId must not be null");
                        this.Focus();
                        NavigateToInstallConfigUI(productId);
                        break;

                    case EEntryPoint.RunUpdate:
                        if (productId == null) throw new ArgumentException("productId must not be null");
                        this.Focus();
                        NavigateToUpdateProgressUI(productId);
                        break;

                    default:
                        break;
                }
            }));
        }

        /// <summary>
        /// Logs the exception at fatal level, then flushes and closes the static Serilog logger so
        /// buffered entries, including this one, are written out.
        /// </summary>
        private static void handleUnhandledException(object sender, System.Threading.ThreadExceptionEventArgs args)
        {
            Serilog.Log.Fatal(args.Exception, "Unhandled WinFormsApp Exception: sender '{0}' detail '{1}'", sender, args.Exception);
            Serilog.Log.CloseAndFlush();
        }

    #region Actions
        private void startEventListeners()
        {
        }

        /// <summary>
        /// Setting ClosingApp first makes window_Closing skip its confirmation and cancel cases and
        /// go straight to shutdown.
        /// </summary>
        private void CloseWithoutConfirmation()
        {
            Serilog.Log.Information("{0} Close app requested", LOG_ID);
            SetState(EState.ClosingApp);
            Close();
        }

        public void SetState(EState state)
        {
            Serilog.Log.Information("{0} SetState({1})", LOG_ID, state);
            _state = state;
        }

        /// <summary>
        /// Lets the outgoing page stop its work through IDeactivatable before the frame shows the
        /// new page. The page is returned so callers can chain its Activate.
        /// </summary>
        T setPageContext<T>(T page) where T : System.Windows.Controls.Page
        {
            Serilog.Log.Information("{0} setPageContext({1})", LOG_ID, page);
            (mainWindowFrame.Content as IDeactivatable)?.Deactivate();
            mainWindowFrame.Content = page;
            return page;
        }
    #endregion Actions

    #region Navigation
        public void NavigateToInstallConfigUI(ProductId product)
        {
            Serilog.Log.Information("{0} Starting update UI for {1}", LOG_ID, product);
            SetState(EState.ShowingInstallConfigUI);
            // Clears any leftover taskbar progress. The update navigation methods below don't do
            // this.
            SetTaskbarProgressCancel();
            setPageContext(_installConfigPage.Value).Activate(product, this);
        }

        public void NavigateToInstallProgressUI(ProductId installProduct, string installPath, bool includeDesktopShortcut)
        {
            Serilog.Log.Information("{0} Starting install progress UI for game {1}", LOG_ID, installProduct);
            SetState(EState.ShowingInstallProgressUI);
            // Kept for readers of IInstallUpdateMainWindow after navigation has moved on.
            LastInstallPath = installPath;
            SetTaskbarProgressCancel();
            setPageContext(_installProgressPage.Value).Activate(installPath, installProduct, includeDesktopShortcut);
        }

        public void NavigateToInstallCompleteUI(ProductId installProduct)
        {
            Serilog.Log.Information("{0} Starting install complete UI for game {1}", LOG_ID, installProduct);
            SetState(EState.ShowingInstallCompleteUI);
            SetTaskbarProgressCancel();
            setPageContext(_installCompletePage.Value).Activate(installProduct);
        }

        /// <summary>
        /// launchOnComplete defaults to true, so an update started from Activate closes with
        /// COMPLETE_LAUNCH when it finishes instead of showing the complete page.
        /// </summary>
        public void NavigateToUpdateProgressUI(ProductId productId, bool launchOnComplete = true)
        {
            Serilog.Log.Information("{0} Starting update progress UI for {1}", LOG_ID, productId);
            SetState(EState.ShowingUpdateProgressUI);
            setPageContext(_updateProgressPage.Value).Activate(productId, launchOnComplete);
        }

        public void NavigateToUpdateCompleteUI(ProductId productId)
        {
            Serilog.Log.Information("{0} Starting update complete UI for {1}", LOG_ID, productId);
            SetState(EState.ShowingUpdateCompleteUI);
            setPageContext(_updateCompletePage.Value).Activate(productId);
        }

        /// <summary>
        /// Only records the state. Finished is not a case in window_Closing, so a later close
        /// publishes the current _exitCode as it stands.
        /// </summary>
        public void Finish()
        {
            Serilog.Log.Information("{0} UI finished, ready for termination", LOG_ID);
            SetState(EState.Finished);
        }

        /// <summary>
        /// Casting to int truncates the window's coordinates, so a Left of 120.7 gives 120.
        /// </summary>
        public void GetPos(out int x, out int y)
        {
            x = (int)Left;
            y = (int)Top;
        }
    #endregion Navigation
    #region Error handling

        /// <summary>
        /// Errors raised before Activate are deferred. Only one is kept, so a second call before
        /// Activate replaces the first.
        /// </summary>
        public void DisplayError(string msg, string title)
        {
            Serilog.Log.Information("{0} DisplayError({1} {2})", LOG_ID, msg, title);
            if (_msgBoxes == null)
            {
                _pendingErrorMsg = () => _msgBoxes.ShowError(msg, title, this);
            }
            else
            {
                _msgBoxes.ShowError(msg, title, this);
            }
        }

        /// <summary>
        /// Shows at most one box at a time in the overlay panel and queues the rest first-in,
        /// first-out. When the current box closes, the oldest queued box is shown next.
        /// </summary>
        private class MessageBoxContainer
        {
            private const string LOG_ID = "[MBX]";

            public MessageBoxContainer(Panel container) => Container = container;

            public MessageBoxControl CurrentMessageBox { get; private set; }
            public Panel Container { get; private set; }
            /// <summary>
            /// Waiting boxes, oldest first. Boxes join only when TryShowMsgBox is asked to queue
            /// them.
            /// </summary>
            public List<MessageBoxControl> QueuedMessages = new List<MessageBoxControl>();

            /// <summary>
            /// True only while TryShowMsgBox closes the current box to replace it. It stops
            /// onCloseMessageBox from pulling a queued box in ahead of the replacement.
            /// </summary>
            private bool _inReplacement;

            public void ShowError(string msg, string title, FrameworkElement owner)
            {
                // The work runs through owner.UIInvoke, because the panel and the box controls
                // belong to the UI thread.
                owner.UIInvoke(() =>
                {
                    // A non-empty title gives a medium error box. A null or empty title gives a
                    // small notification showing only the message. Both wait in the queue if
                    // another box is showing.
                    if (!string.IsNullOrEmpty(title))
                    {
                        var errorBox = new MessageBoxMediumError(msg, title);
                        TryShowMsgBox(errorBox, replaceExisting: false, queueIfBusy: true);
                    }
                    else
                    {
                        var errorBox = new MessageBoxSmallNotify(msg);
                        TryShowMsgBox(errorBox, replaceExisting: false, queueIfBusy: true);
                    }
                });
            }

            /// <summary>
            /// Clears CurrentMessageBox when that box is the one closing. Then, unless a
            /// replacement is in progress, shows the head of the queue; the slot is now free, so it
            /// shows at once. The head is removed only after it has been handed to TryShowMsgBox.
            /// </summary>
            private void onCloseMessageBox(MessageBoxControl box)
            {
                if (box == CurrentMessageBox)
                {
                    CurrentMessageBox = null;
                }

                if (!_inReplacement && QueuedMessages.Count > 0)
                {
                    TryShowMsgBox(QueuedMessages[0], queueIfBusy: false);
                    QueuedMessages.RemoveAt(0);
                }
            }

            /// <summary>
            /// Scans the panel's children and returns the first box of type T, or null if there is
            /// none.
            /// </summary>
            public T TryGetMessageBox<T>() where T : MessageBoxControl
            {
                Serilog.Log.Information("{0} TryGetMessageBox", LOG_ID);
                foreach (var child in Container.Children)
                {
                    if (child is T x)
                    {
                        return x;
                    }
                }

                return null;
            }

            /// <summary>
            /// Closes the first child of type T, if any. It also clears CurrentMessageBox when that
            /// box is of type T, and reports true if either match happened.
            /// </summary>
            public bool TryCloseMessageBox<T>() where T : MessageBoxControl
            {
                Serilog.Log.Information("{0} TryCloseMessageBox", LOG_ID);
                var found = false;

                T box = default;
                foreach (var child in Container.Children)
                {
                    if (child is T)
                    {
                        box = (T)child;
                        found = true;
                        break;
                    }
                }

                box?.Close();

                if (CurrentMessageBox is T)
                {
                    CurrentMessageBox = null;
                    found = true;
                }
                return found;
            }

            /// <summary>
            /// Example: box A is showing and error B arrives with replaceExisting false and
            /// queueIfBusy true. B joins the queue and null is returned; when A closes, B is shown.
            /// With replaceExisting true, A is closed under _inReplacement and B takes its place.
            /// The box is returned only when it is actually shown.
            /// </summary>
            public T TryShowMsgBox<T>(T msgBox, bool replaceExisting = true, bool queueIfBusy = false) where T : MessageBoxControl
            {
                Serilog.Log.Information("{0} TryShowMsgBox [{1},{2},{3}]", LOG_ID, msgBox, replaceExisting, queueIfBusy);

                if (CurrentMessageBox != null)
                {
                    if (!replaceExisting)
                    {
                        if (queueIfBusy)
                        {
                            QueuedMessages.Add(msgBox);
                        }
                        return null;
                    }

                    _inReplacement = true;
                    CurrentMessageBox.Close();
                    _inReplacement = false;
                }

                CurrentMessageBox = msgBox;
                // Every box that is shown gets the close hook, which is what frees the slot and
                // moves the queue forward.
                CurrentMessageBox.OnClose += onCloseMessageBox;
                Container.Children.Add(CurrentMessageBox);

                return msgBox;
            }
        }

        private MessageBoxContainer _msgBoxes;
    #endregion Error handling

    #region TaskbarIcon

        /// <summary>
        /// WPF reads ProgressValue as a fraction from 0 to 1 and clamps values outside that range,
        /// so 0.25 shows a quarter. Each call also forces the state back to Normal, so a Paused
        /// indicator becomes Normal on the next progress update.
        /// </summary>
        public void SetTaskbarProgressPct(float pctDownloaded)
        {
            ensureTaskbarItemInfo();
            TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
            TaskbarItemInfo.ProgressValue = pctDownloaded;
        }

        public void SetTaskbarProgressCancel()
        {
            Serilog.Log.Information("{0} SetTaskbarProgressCancel()", LOG_ID);
            // Does nothing if no progress has ever been shown, and does not create a
            // TaskbarItemInfo.
            if (TaskbarItemInfo != null)
            {
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
                TaskbarItemInfo.ProgressValue = 0.0;
            }
        }

        private void ensureTaskbarItemInfo()
        {
            if (TaskbarItemInfo == null)
            {
                TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
            }
        }

        /// <summary>
        /// Pausing turns Normal into Paused, resuming turns Paused into Normal, and None or
        /// Indeterminate stay as they are.
        /// </summary>
        public void SetDownloadProgressPaused(bool paused)
        {
            Serilog.Log.Information("{0} SetDownloadProgressPaused({1})", LOG_ID, paused);

            ensureTaskbarItemInfo();
            if (paused && TaskbarItemInfo.ProgressState == System.Windows.Shell.TaskbarItemProgressState.Normal)
            {
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Paused;
            }
            else if (!paused && TaskbarItemInfo.ProgressState == System.Windows.Shell.TaskbarItemProgressState.Paused)
            {
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
            }
        }

        /// <summary>
        /// Indeterminate makes the taskbar button animate with no value, and setting WindowState to
        /// Normal restores a minimised window.
        /// </summary>
        public void BlinkTaskbarAndShowWindow()
        {
            Serilog.Log.Information("{0} BlinkTaskbarAndShowWindow()", LOG_ID);
            ensureTaskbarItemInfo();
            this.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
            this.WindowState = System.Windows.WindowState.Normal;
        }

        private void handleGameInstallPctChanged(double newPct)
        {
            // Narrows the page's double percentage to float for SetTaskbarProgressPct.
            SetTaskbarProgressPct((float)newPct);
        }
    #endregion TaskbarIcon

        private void handleMouseDown(MouseButtonEventArgs e)
        {
            Serilog.Log.Information("{0} handleMouseDown()", LOG_ID);

            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Tells the rest of the app, through the hub, that the UI is ending and with which result.
        /// Only window_Closing calls this.
        /// </summary>
        private void shutdownApp()
        {
            Serilog.Log.Information("{0} shutdownApp() -- exitCode: {1}", LOG_ID, _exitCode);
            _hub.Publish(new MsgShutdownAppUIEvent(this, _exitCode));
        }

        private void btnMinimize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Serilog.Log.Information("{0} btnMinimize_Click()", LOG_ID);
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Serilog.Log.Information("{0} btnClose_Click()", LOG_ID);
            Close();
        }

        private void topMenubar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Serilog.Log.Information("{0} topMenubar_MouseDown()", LOG_ID);
            handleMouseDown(e);
        }

        private void window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Serilog.Log.Information("{0} window_MouseDown()", LOG_ID);

            // DragMove throws unless the left button is down. This checks that the button is
            // pressed rather than which button changed.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// Example: during install progress, pressing close shows a Yes/No box that replaces any
        /// current box, and cancels this close. Yes publishes a download cancel, sets CANCEL and
        /// calls Close again in ClosingApp, which skips the switch and publishes shutdown. No
        /// leaves the window open and the install running.
        /// </summary>
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Serilog.Log.Information("{0} window_Closing()", LOG_ID);
            var confirmBox = false;

            switch (_state)
            {
                case EState.ShowingInstallConfigUI:
                case EState.ShowingUpdateNeededUI:
                    _exitCode = new ExitResult(EInstallUpdateProductResult.CANCEL);
                    break;

                case EState.ShowingInstallProgressUI:
                case EState.ShowingUpdateProgressUI:
                    Serilog.Log.Information("User requested app exit via UI during install/update");
                    _msgBoxes.TryShowMsgBox(new MessageBoxMedConfirm(UIStrings.MAIN_ConfirmQuitDuringInstallUpdate,
                                                                        yesText: UIStrings.STD_YesBtn,
                                                                         noText: UIStrings.STD_NoBtn,
                                                                        yesAction: delegate (MessageBoxControl cnt)
                                                                        {
                                                                            _hub.Publish(new MessageDownloadCancel(this));
                                                                            _exitCode = new ExitResult(EInstallUpdateProductResult.CANCEL);
                                                                            CloseWithoutConfirmation();
                                                                        }
                                                                        ), queueIfBusy: false, replaceExisting: true);
                    confirmBox = true;
                    e.Cancel = true;
                    break;
            }

            // Once ShuttingdownApp is set, any later close attempt skips publishing, so the
            // shutdown message goes out once.
            if (!e.Cancel && _state != EState.ShuttingdownApp)
            {
                if (confirmBox)
                {
                    _exitCode = new ExitResult(EInstallUpdateProductResult.CANCEL);
                }

                // The state is set before publishing, so a Close reached again while the shutdown
                // message is being handled does not publish a second time.
                SetState(EState.ShuttingdownApp);

                shutdownApp();
            }
        }

    #region DataBinding

        ImageSource _logoImageSource;
        /// <summary>
        /// Bindable property. Each set raises PropertyChanged, even when the value is the same.
        /// </summary>
        public ImageSource         LogoImageSource        { get => _logoImageSource;        set { _logoImageSource        = value; PropertyChanged?.Notify(this, nameof(LogoImageSource));        } }

        Visibility _userSpinnerVisibility;
        public Visibility         UserSpinnerVisibility   { get => _userSpinnerVisibility;   set { _userSpinnerVisibility   = value; PropertyChanged?.Notify(this, nameof(UserSpinnerVisibility));   } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Explicit interface members that forward to the Window's own Show and Hide.
        /// </summary>
        void IInstallUpdateMainWindow.Show() => Show();
        void IInstallUpdateMainWindow.Hide() => Hide();
        public string LastInstallPath { get; private set; }

    #endregion DataBinding


        /// <summary>
        /// Closing while still in AwaitingInit skips every confirmation and cancel case and
        /// publishes the default result.
        /// </summary>
        private EState                              _state = EState.AwaitingInit;

        private IMessengerHub                       _hub;
        private IProcessLauncher                    _processLauncher;
        private EEntryPoint                         _mode;
        private GameImageProvider                   _gameImages;
        private IOSDriver                           _osDriver;
        /// <summary>
        /// Starts as SUCCESS and is overwritten by the cancel, failure and launch paths. The last
        /// value written before closing is the one shutdownApp publishes.
        /// </summary>
        private ExitResult                          _exitCode = new ExitResult(EAppResult.SUCCESS);

        private Lazy<InstallConfigPage>             _installConfigPage;
        private Lazy<InstallProgressPage>           _installProgressPage;
        private Lazy<InstallCompletePage>           _installCompletePage;

        private Lazy<UpdateProgressPage>            _updateProgressPage;
        private Lazy<UpdateCompletePage>            _updateCompletePage;

        /// <summary>
        /// Holds one deferred error display from DisplayError until Activate has created _msgBoxes.
        /// </summary>
        private Action                              _pendingErrorMsg;
    }
}
