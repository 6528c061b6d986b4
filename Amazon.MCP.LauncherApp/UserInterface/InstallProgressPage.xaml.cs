/*
 * Runs a game's download-and-install progress page. Activate looks up the game through the hub,
 * sets the localized text and builds a TransferTimer. It then subscribes to hub messages and
 * publishes the request to begin the download and install. Byte totals and deltas for the install
 * folder update BytesReceived and BytesTotal, and each change recomputes the percentage, the
 * time-remaining text and the status line, and raises OnOverallPctProgressChanged. Manifest errors
 * show a retry countdown until the attempt cap, after which the message's token is cancelled. A
 * game-ready message asks for shortcuts, and OnGameReady is raised once MsgShortcutsCreated
 * arrives.
 */
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Messages;
using Amazon.MCP.Common.Utilities;
using Amazon.MCP.LauncherApp.Messages;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.LauncherApp.Util;
using Amazon.MCP.Plugin.Download.Messages;
using Amazon.MCP.Plugin.Entitlement.Messages;
using Amazon.MCP.Plugin.Launcher.Messages;
using Amazon.MCP.Plugin.UiCore.Model;
using Serilog;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;


namespace Amazon.MCP.LauncherApp.UserInterface
{
    public partial class InstallProgressPage : PageCustom, ITransferedBytes
    {
        /// <summary>
        /// When the estimated minutes are at or above this count, the minutes show as this value
        /// followed by a plus sign. For example, with 120, an estimate of 130 minutes renders as
        /// "120+".
        /// </summary>
        public static int MaxMinutesRemainingDisplay = 120;

        private string _installPath;
        private bool _installDesktopShortcut;
        /// <summary>
        /// Number of entries that DownloadsTimer.BytesReceivedHistory must hold before a time
        /// estimate replaces the calculating text. Activate sets it to 40.
        /// </summary>
        private int _minTimerSamples;
        /// <summary>
        /// Attempt count at which a failing manifest download is cancelled rather than shown as a
        /// retry countdown. It is fixed at 25 in the constructor.
        /// </summary>
        private readonly int _maxRetryAttempts;
        private readonly GameImageProvider _gameImages;

        /// <summary>
        /// These callbacks are assigned by the owner. OnMinimized and OnGameReady are called
        /// directly, so they must be set before the user can minimise or the game can become ready.
        /// OnOverallPctProgressChanged gets a fraction on every byte update, or 0 while the page is
        /// inactive.
        /// </summary>
        public Action<double> OnOverallPctProgressChanged;
        public Action OnMinimized;
        public Action<bool> OnPauseStateChanged;
        public Action OnCancelRequest;
        public Action<ProductId> OnGameReady;

        // view model
        private string _statusStr;
        private string _productName;
        private ImageSource _boxArtImageSource;
        private bool _progressIsIndeterminate;
        private long _bytesReceived;
        /// <summary>
        /// DownloadProgressPct reads this field directly. Writes should go through BytesTotal so
        /// that the display is refreshed.
        /// </summary>
        public long _bytesTotal;
        private string _minimizeButtonText;
        private string _cancelButtonText;
        private string _yesButtonText;
        private string _noButtonText;
        private string _cancelDownloadText;

        public Game SelectedGame { get; private set; }
        public TransferTimer DownloadsTimer { get; private set; }

        public InstallProgressPage(InstallUpdateMainWindow mainWindow,
            Common.Contracts.IMessengerHub hub,
            GameImageProvider gameImages) : base()
        {
            // Only the hub, the image provider and the retry cap are set here. Per-install state
            // is reset in Activate.
            InitializeComponent();

            Hub = hub;
            _gameImages = gameImages;
            _maxRetryAttempts = 25;            
        }

        public void Activate(string installPath, ProductId productId, bool installDesktopShortcut)
        {
            Log.Information($"{LOG_ID} InstallProgressPage.Activate({installPath},{productId},{installDesktopShortcut})");

            // CheckActivate receives a callback that repeats this call with the same arguments.
            // When it returns false, activation stops here.
            if (!CheckActivate(() => Activate(installPath, productId, installDesktopShortcut)))
            {
                return;
            }

            // This is set before the byte counters below because their setters run
            // refreshInstallPct, which reads it.
            _minTimerSamples = 40;

            // Each assignment runs refreshInstallPct. When DownloadsTimer is null, as after
            // construction or Deactivate, the text update is skipped and the callback receives 0,
            // since the total is 0.
            BytesReceived = 0;
            BytesTotal = 0;
            // SelectedGame is filled in by the callback. The null check below only sees the result
            // if the callback runs before Publish returns.
            Hub.Publish(new MsgFetchGameFromIdUIEvent(this, productId, (game) => SelectedGame = game));

            if (SelectedGame == null)
            {
                // If the lookup fails, a database error naming the product id is reported before
                // any listener, timer or download is started.
                OnError(productId.Id, 
                        string.Format(UIStrings.DB_Error, string.Format(UIStrings.DB_ErrorDetailInstalling, productId.Id)),
                        true);
                return;
            }

            _installPath = installPath;
            _installDesktopShortcut = installDesktopShortcut;
            this.ProductName = SelectedGame.Title;
            this.BoxArtImageSource = _gameImages.GetImage(SelectedGame.ProductIconUri, () => { }, 128, 170);

            // initialize language strings
            MinimizeButtonText = UIStrings.INSTPROG_MinimizeBtn;
            CancelButtonText = UIStrings.STD_CancelBtn;
            YesButtonText = UIStrings.STD_YesBtn;
            NoButtonText = UIStrings.STD_NoBtn;
            CancelDownloadText = UIStrings.INST_CancelInstallAndReturnToLibary;

            var sampleRateMs = 120;     // how often the history is updated
            var secondsForAvg = 2.0f;   // how far back in history do we go to calc runtime avg
            var maxSamples = 120;
            DownloadsTimer = new TransferTimer(this, sampleRateMs, secondsForAvg, maxSamples, true);
            // The timer stays off until this game's manifest download starts. It is switched off
            // again on install failure or when the game is ready.
            DownloadsTimer.IsEnabled = false;

            ProgressIsIndeterminate = false;

            StatusStr = UIStrings.INSTPROG_PreparingDownload;

            // Listeners are subscribed before the begin event is published, so messages raised in
            // response to that event can be handled.
            startEventListeners();
            string parentFolder;
            // The parent folder goes out with the install path; for example, C:\Games\MyGame gives
            // C:\Games. For a root such as C:\, GetParent returns null, and the exception from
            // reading FullName also lands in the fallback to the install path.
            try
            {
                DirectoryInfo parentDir = Directory.GetParent(installPath);
                parentFolder = parentDir.FullName;
            }
            catch(Exception e)
            {
                Log.Error(e, $"Couldn't get parent path of {installPath}");
                parentFolder = installPath;
            }
            
            publish(new MsgBeginDownloadAndInstallUIEvent(this, SelectedGame, false, parentFolder, installPath));
        }

        public override void Deactivate()
        {
            Log.Information($"{LOG_ID} InstallProgressPage.Deactivate()");

            // incase deactivate is called twice; don't want an error
            base.Deactivate();

            // With the timer gone, refreshInstallPct skips the time-remaining and status update
            // until the next Activate creates a new one.
            DownloadsTimer?.Dispose();
            DownloadsTimer = null;            
        }

        private void startEventListeners()
        {
            // Totals are matched to the install path exactly, ignoring case. Setting BytesTotal
            // before zeroing BytesReceived means the last recompute uses the new total with
            // nothing received yet.
            subscribe<MessageTotalBytesNeededForDownload>((msg) => WpfUtil.UIInvoke(this, () =>
            {
                if (!IsActive)
                {
                    return;
                }
                var matchesInstallPath = msg.Folder.Equals(_installPath, StringComparison.InvariantCultureIgnoreCase);
                if (matchesInstallPath)
                {
                    BytesTotal = msg.Bytes;
                    BytesReceived = 0;
                }
            }));

            subscribe<MessageUpdateOperationProgress>((msg) =>
            {
                if (!IsActive)
                {
                    return;
                }

                // A trailing slash is added to both sides so that a prefix match on C:\Games\Foo
                // does not also accept C:\Games\FooBar.
                var msgFolder = WindowsUtil.EnsureTrailingSlash(msg.Folder);

                // Some messages from plugin are just the folder, so they won't
                // match our install path exactly.
                // Also, the install folder is the endpoint of some operations, but the plugin may
                // have already moved on to the next operation by the time this message arrives
                // to update, and needs to be credited with the bytes.
                // Also, on PC and Mac, we drop separate packages into the library root, so the
                // message may not be exactly our install folder
                bool isMatch = msgFolder.StartsWith(
                    WindowsUtil.EnsureTrailingSlash(_installPath),
                    StringComparison.InvariantCultureIgnoreCase);
                
                // The IsActive check and the folder match run on the thread that delivered the
                // message. Only the matching case is passed to the UI thread.
                if (isMatch)
                {
                    WpfUtil.UIInvoke(this, () =>
                    {
                        applyOperationProgress(msg.BytesDelta, msg.BytesTotal, msg.Operation);
                    });
                }
            });

            subscribe<MessageDownloadingManifestStarted>((msg) =>
            {
                if(!IsActive)
                {
                    return;
                }

                // Manifest messages are matched by entitlement id, while the other handlers
                // compare product ids.
                if (msg.EntitlementId == SelectedGame.EntitlementId)
                {
                    DownloadsTimer.IsEnabled = true;
                    StatusStr = UIStrings.INSTPROG_PreparingDownload;
                    ProgressIsIndeterminate = false;
                }
            });

            subscribe<MessageDownloadingManifestError>((msg) =>
            {
                if (msg.AttemptCount >= _maxRetryAttempts)
                {
                    Log.Error($"[APP] Couldn't download manifest after {_maxRetryAttempts} attempts, cancelling");
                    msg.Token.Cancel();
                }
                else if (IsActive && msg.EntitlementId == SelectedGame.EntitlementId)
                {
                    // Only this page's game, while the page is shown, gets the countdown text.
                    // Rounding up to whole seconds means 1500 ms gives 2 and the plural text, and
                    // 800 ms gives 1 and the singular text.
                    var secondsUntilAttempt = (int)Math.Ceiling(msg.DelayForMS / 1000f);

                    StatusStr = string.Format(
                        secondsUntilAttempt == 1 ? UIStrings.INSTPROG_ManifestFailureRetry : UIStrings.INSTPROG_ManifestFailureRetryPlural,
                        secondsUntilAttempt
                    );
                }
            });

            subscribe<MessageDownloadingManifestFinished>((msg) =>
            {
            });

            subscribe<MessageInstallUpdateProductFailed>((msg) =>
            {
                Log.Information($"{LOG_ID} MessageInstallUpdateProductFailed {msg?.Id} {msg?.Result}");

                if (!IsActive)
                {
                    return;
                }

                if (msg.Id == SelectedGame.ProductId)
                {
                    // Only the timer is stopped. The status text and progress stay as they were.
                    DownloadsTimer.IsEnabled = false;
                }
            });

            subscribe<MessageLaunchProductFailed>((msg) =>
            {
                Log.Information($"{LOG_ID} MessageLaunchProductFailed {msg?.Id}  {msg?.Result}");
            });

            subscribe<MessageLaunchGameReady>((msg) =>
            {
                if (!IsActive)
                {
                    return;
                }

                Log.Information($"{LOG_ID} MessageLaunchGameReady {msg?.ProductId}");
                // The game being ready leads to shortcut creation using the desktop-shortcut
                // choice from Activate. The owner hears about it only after MsgShortcutsCreated
                // arrives.
                if (msg.ProductId == SelectedGame.ProductId)
                {
                    WpfUtil.UIInvoke(this, () =>
                    {
                        DownloadsTimer.IsEnabled = false;
                        StatusStr = UIStrings.INSTPROG_InstallingShortcuts;
                    });
                    publish(new MsgCreateShortcutsUIEvent(this, SelectedGame, _installDesktopShortcut));
                }
            });

            subscribe<MsgShortcutsCreated>((msg) =>
            {
                Log.Information($"{LOG_ID} MsgShortcutsCreated");

                if(!IsActive)
                {
                    return;
                }

                WpfUtil.UIInvoke(this, () =>
                {
                    // This is the last step of the flow: the product id is handed to the owner on
                    // the UI thread.
                    OnGameReady(SelectedGame.ProductId);

                });
            });

            subscribe<GameInstallingMessage>((msg) =>
            {
                Log.Information($"{LOG_ID} GameInstallingMessage");
                // The bar switches to indeterminate with the starting-install text. A later byte
                // update at or past 1% clears indeterminate mode, and while a timer exists
                // refreshInstallPct rewrites the status.
                if (msg.ProductId == SelectedGame.ProductId)
                {
                    WpfUtil.UIInvoke(this, () =>
                    {
                        StatusStr = String.Format(UIStrings.INSTPROG_StartingInstall, SelectedGame.Title);

                        ProgressIsIndeterminate = true;
                    });
                }
            });
        }

        /// <summary>
        /// The message supplies a delta, so bytes add up. For example, deltas of 10 MiB and 5 MiB
        /// against a 100 MiB total give 15%, and each addition recomputes through the setter.
        /// </summary>
        private void applyOperationProgress(long bytesDelta, long totalBytes, string action)
        {
            BytesReceived += bytesDelta;
        }

        public string StatusStr
        {
            get
            {
                return _statusStr;
            }
            private set
            {
                _statusStr = value;
                this.NotifyProp("StatusStr");
            }
        }

        public string ProductName
        {
            get
            {
                return _productName;
            }
            set
            {
                _productName = value;
                this.NotifyProp("ProductName");
            }
        }

        public ImageSource BoxArtImageSource
        {
            get
            {
                return _boxArtImageSource;
            }
            set
            {
                _boxArtImageSource = value;
                this.NotifyProp("BoxArtImageSource");
            }
        }

        public bool ProgressIsIndeterminate
        {
            get
            {
                return _progressIsIndeterminate;
            }
            set
            {
                _progressIsIndeterminate = value;
                this.NotifyProp("ProgressIsIndeterminate");
            }
        }

        public long BytesReceived
        {
            get
            {
                return _bytesReceived;
            }
            // No property notification is raised here. refreshInstallPct raises
            // RenderedProgressPct after updating the text.
            private set
            {
                _bytesReceived = value;
                refreshInstallPct();
            }
        }

        public long BytesTotal
        {
            get
            {
                return _bytesTotal;
            }
            private set
            {
                _bytesTotal = value;
                refreshInstallPct();
            }
        }

        public string MinimizeButtonText
        {
            get
            {
                return _minimizeButtonText;
            }
            set
            {
                _minimizeButtonText = value;
                this.NotifyProp("MinimizeButtonText");
            }
        }

        public string CancelButtonText
        {
            get
            {
                return _cancelButtonText;
            }
            set
            {
                _cancelButtonText = value;
                this.NotifyProp("CancelButtonText");
            }
        }

        public string YesButtonText
        {
            get
            {
                return _yesButtonText;
            }
            set
            {
                _yesButtonText = value;
                this.NotifyProp("YesButtonText");
            }
        }

        public string NoButtonText
        {
            get
            {
                return _noButtonText;
            }
            set
            {
                _noButtonText = value;
                this.NotifyProp("NoButtonText");
            }
        }

        public string CancelDownloadText
        {
            get
            {
                return _cancelDownloadText;
            }
            set
            {
                _cancelDownloadText = value;
                this.NotifyProp("CancelDownloadText");
            }
        }

        private void refreshInstallPct()
        {
            // calc estimated time remaining
            var mbRemaining = (BytesTotal - BytesReceived) / 1024.0 / 1024.0;

            if (DownloadsTimer != null)
            {
                String timeRemainingStr;
                if(DownloadsTimer.BytesReceivedHistory.Count < _minTimerSamples) {
                    timeRemainingStr = UIStrings.INSTPROG_CalculatingTimeRemaining;
                }
                else
                {
                    // Seconds are rounded up and then split. An estimate of 125.3 s becomes 126 s,
                    // which is 2 min and 6 s. An estimate of 20 s is 0 min and 20 s, and the rule
                    // below raises that to 1 min while the download is incomplete.
                    var secLeft = (int)Math.Ceiling(DownloadsTimer.EstimateSecLeft(mbRemaining));
                    var minLeft = secLeft / 60;
                    secLeft = secLeft % 60;

                    // if not complete, minimum of 1 minute
                    if(RenderedProgressPct < 1.0)
                    {
                        minLeft = Math.Max(1, minLeft);
                    }

                    // Above the cap, only the minutes are replaced: 130 minutes with a cap of 120
                    // shows "120+", and the seconds still show the remainder.
                    var minRemStr = minLeft >= MaxMinutesRemainingDisplay ? $"{MaxMinutesRemainingDisplay}+" : $"{minLeft}";
                    timeRemainingStr = string.Format(UIStrings.INSTPROG_TimeRemainingMinAndSeconds, secLeft, minRemStr);
                }

                // Percentages are rounded, so 0.996 already shows 100 here. Only when every
                // counted byte is in does the status switch to the starting-install text.
                if (DownloadProgressPct >= 1.0)
                {
                    // edge case of installing and already downloaded
                    StatusStr = String.Format(UIStrings.INSTPROG_StartingInstall, SelectedGame.Title);
                }
                else
                {
                    StatusStr = string.Format(UIStrings.INSTPROG_DownloadProgress, ProductName, (int)(Math.Round(RenderedProgressPct * 100)), timeRemainingStr);
                }
            }

            // Indeterminate mode is cleared only from 1% onward. Below that, an indeterminate bar
            // set by GameInstallingMessage stays in place.
            if (DownloadProgressPct >= 0.01f)
            {
                ProgressIsIndeterminate = false;
            }

            if (OnOverallPctProgressChanged != null)
            {
                // The owner receives 0 while the page is inactive, whatever the counters hold.
                OnOverallPctProgressChanged(IsActive ? OverallProgressPct : 0);
            }

            NotifyPropByName("RenderedProgressPct");
        }

        public double DownloadProgressPct
        {
            get
            {
                // The result is 0 when the total is unknown or zero, which avoids dividing by
                // zero. Nothing here clamps the value to 1 if deltas add up past the total.
                if (_bytesTotal > 0)
                {
                    return (double)_bytesReceived / (double)_bytesTotal;
                }
                return 0.0;
            }
        }

        public double OverallProgressPct
        {
            get
            {
                return DownloadProgressPct * 1.0;
            }
        }

        public double RenderedProgressPct
        {
            get
            {
                return DownloadProgressPct;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Log.Information($"{LOG_ID} btnCancel_Click");

            // Nothing happens if no owner has assigned OnCancelRequest.
            if(OnCancelRequest != null)
            {
                OnCancelRequest();
            }
        }

        private void wndInstallProgress_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Information($"{LOG_ID} wndInstallProgress_Loaded");
            prgInstallProgress.Value = 0;
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            Log.Information($"{LOG_ID} btnMinimize_Click");
            OnMinimized();
        }
    }
}
