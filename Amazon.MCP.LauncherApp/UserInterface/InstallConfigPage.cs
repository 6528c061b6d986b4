/*
 * Drives a confirm-install page: Activate looks up the game over the message hub, fills the
 * location combo with the library roots, starts a background task that animates a "retrieving
 * size" label, and asks for the game's manifest. When the matching manifest-updated message
 * arrives, the required size is read from it, the animation is cancelled, the download button is
 * enabled and the free-space figures and warning are refreshed. Location changes re-read the
 * chosen drive's free space. Continue re-checks the space, builds the game's folder under the
 * chosen root and hands game, folder and shortcut choice to OnContinue. Deactivate unsubscribes
 * and stops the background task.
 */
using System;
using System.Security;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Castle.Core.Internal;
using MediaColor = System.Windows.Media.Color;

using Amazon.MCP.Common.Contracts;
using Amazon.MCP.LauncherApp.Util;
using Amazon.MCP.LauncherApp.Messages;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.Plugin.UiCore.Model;
using Amazon.MCP.Plugin.Entitlement;
using Amazon.MCP.Plugin.Entitlement.Messages;
using Serilog;

namespace Amazon.MCP.LauncherApp.UserInterface
{
    public partial class InstallConfigPage : PageCustom
    {
        /// <summary>
        /// Result of the page; only Install is ever assigned here, just before OnContinue is
        /// called.
        /// </summary>
        public enum EInstallCfgResult
        {
            Cancel,
            Install,
        }

        /// <summary>
        /// Receives the selected game, the full install folder (chosen root plus a folder named
        /// from the product id) and whether to create a desktop shortcut.
        /// </summary>
        public Action<Game, string, bool> OnContinue;
        public Action OnCancel;
        public Action<Game> OnNotEntitled;

        public EInstallCfgResult InstallCfgResult {get; private set;}
        /// <summary>
        /// The raw library root picked in the combo, without the per-game folder; null while
        /// nothing is selected.
        /// </summary>
        public String InstallLocation
        {
            get { return cbxInstallLocation.SelectedItem as String; }
        }
        public Game SelectedGame { get; private set; }
        public Window OwnerWindow { get; private set; }

        /// <summary>
        /// False when the last SelectionChanged happened with the drop-down open, so the following
        /// DropDownClosed skips a second refresh.
        /// </summary>
        private bool _handleInstallLocation = true;
        private bool _installDesktopShortcut = true;

        /// <summary>
        /// Two-way bound to the shortcut check box, so the setter must raise the change
        /// notification for the box to stay in sync.
        /// </summary>
        public bool InstallDesktopShortcut 
        { 
            get { return _installDesktopShortcut; } 
            set
            {
                _installDesktopShortcut = value;
                NotifyProp();
            }
        }
        /// <summary>
        /// Bytes needed by the game; stays 0 until the manifest arrives, so until then every drive
        /// counts as having enough space.
        /// </summary>
        private long _spaceReq;
        /// <summary>
        /// Dot-animation task and its cancel source; both are replaced on every Activate and
        /// cancelled by the manifest handler or Deactivate.
        /// </summary>
        private Task _spaceFreeCheckTask;
        private CancellationTokenSource _spaceFreeCheckTaskCancel;
        private IOSDriver _osDriver;
        public static readonly MediaColor NOT_ENOUGH_SPACE_CLR = MediaColor.FromArgb(0xff, 0xff, 0xaa, 0xaa);

        public InstallConfigPage(IMessengerHub hub, IOSDriver osDriver) : base()
        {
            InitializeComponent();
            this.Hub = hub;
            _osDriver = osDriver;
        }

        /// <summary>
        /// Runs in order: guard against double or pre-load activation, fetch the game, reset the UI
        /// state, start the size animation, subscribe, fill locations, then request the manifest
        /// last so its reply finds the listeners in place.
        /// </summary>
        public void Activate(ProductId productId, Window window)
        {
            Log.Information("{LogId} InstallConfigPage.Activate({ProductId}, {Window})", LOG_ID, productId, window);
            // If the page is not loaded yet, this call is replayed from the Loaded event; if it is
            // already active, repeated calls do nothing.
            if (!CheckActivate(() => { Activate(productId, window); return; })) return;

            // The null check below expects the hub to run this callback before Publish returns.
            Hub.Publish(new MsgFetchGameFromIdUIEvent(this, productId, game => SelectedGame = game));
            if (SelectedGame == null)
            {
                this.OnError(productId.Id, String.Format(UIStrings.DB_Error, String.Format(UIStrings.DB_ErrorDetailInstalling, productId.Id)), true);
                return;
            }

            // The download button stays disabled until the manifest handler knows the required
            // size.
            DownloadBtnEnabled = false;
            TestBtnVis = Visibility.Visible;
            ShowSpaceAvailWarn = Visibility.Hidden;
            OwnerWindow = window;
            WaitForSizeTextVisible = Visibility.Hidden;
            retrieveGameSize();

            SelectedGameText = String.Format(UIStrings.INSTPROG_SelectedGameText, SelectedGame.Title);
            CancelButtonText = UIStrings.STD_CancelBtn;
            DownloadInstallButtonText = UIStrings.INSTCFG_DownloadBtn;
            ContactingServerText = UIStrings.INSTCFG_ContactServerText;
            CreateShortcutText = UIStrings.INSTCFG_CreateShortcutCheckboxText;
            startEventListeners();

            cbxInstallLocation.Items.Clear();
			// Needs at least one root: the first becomes both the primary location and the default
			// selection.
			var libRoots = _osDriver.GetAllLibraryRoots();
            this.PrimaryLocation = libRoots[0];
            libRoots.ForEach(r => cbxInstallLocation.Items.Add(r));
            // One root shows it as read-only text and hides the combo; two or more hide the text
            // and show the combo.
            ShowLocationAsReadOnlyVis = cbxInstallLocation.Items.Count > 1 ? Visibility.Hidden : Visibility.Visible;
            ShowLocationAsSelectableVis = cbxInstallLocation.Items.Count == 1 ? Visibility.Hidden : Visibility.Visible;
            InstallLocationText = cbxInstallLocation.Items.Count == 1 ? UIStrings.INSTCFG_InstallLocationText : UIStrings.INSTCFG_ChooseLocationText;

            // Select the first item in combo, default install location
            cbxInstallLocation.SelectedIndex = 0;
            // Fills the free-space text for the default root now, before any manifest has arrived.
            refreshDirectory();

            // Get manifest
            publish(new MsgRetrieveManifestUIEvent(this, SelectedGame));
        }

        /// <summary>
        /// Cancels the dot animation and blocks until its task has ended, so no late label update
        /// runs after the page is left.
        /// </summary>
        public override void Deactivate()
        {
            Log.Information("{LogId} InstallConfigPage.Deactivate()",LOG_ID);
            base.Deactivate();
            WaitForSizeTextVisible = Visibility.Hidden;

            if (_spaceFreeCheckTaskCancel != null)
                _spaceFreeCheckTaskCancel.Cancel();
            if (_spaceFreeCheckTask != null)
                _spaceFreeCheckTask.Wait();
        }

        /// <summary>
        /// Both subscriptions go through subscribe, so they are removed again when the page is
        /// deactivated.
        /// </summary>
        private void startEventListeners()
        {
            // Listen for manifest download errors for our product.
            subscribe<MessageDownloadingManifestError>(msg =>
            {
                if (msg.EntitlementId == SelectedGame.EntitlementId)
                {
                    var delay = (float)msg.DelayForMS / 1000;
                    var delayStr = delay.ToString("0.#");
                }
            });

            // Listen for manifest available event messages.
            subscribe<MsgGameManifestUpdated>(msg =>
                {
                    // Hub messages may arrive on any thread; the handler body runs on the page's
                    // UI thread.
                    WpfUtil.UIInvoke(this, () =>
                    {
                        // Make sure it's our game
                        if (SelectedGame != msg.GameContext) return;

                        // No manifest means the download failed after its retries.
                        if (msg.ManifestContext == null)
                        {
                            OnError?.Invoke(UIStrings.INSTCFG_ManifestErrorTitle, UIStrings.INSTCFG_ManifestErrorMsg, true);
                            return;
                        }

                        _spaceReq = msg.ManifestContext.ComputeTotalSizeInBytes();
                        DownloadBtnEnabled = true;
                        TestBtnVis = Visibility.Hidden;

                        // Stops the dot loop before writing the real size; otherwise the loop
                        // would overwrite it within 200 ms. The lock waits out a write already
                        // under way.
                        lock (_spaceFreeCheckTaskCancel)
                        {
                            _spaceFreeCheckTaskCancel.Cancel();
                        }
                        // Decimal megabytes with integer division, e.g. 2,500,000,000 bytes gives
                        // 2500 and 999,999 bytes gives 0.
                        SpaceReqMB = String.Format(UIStrings.INSTCFG_DiskSpaceRequiredText, String.Format(UIStrings.INSTCFG_SpaceAvailMB, _spaceReq/1000000));
                        refreshAvailSpaceWarn();
                        refreshDirectory();
                    });
                });
        }

        /// <summary>
        /// Starts the placeholder animation; it runs until the manifest handler or Deactivate
        /// cancels its token.
        /// </summary>
        private void retrieveGameSize()
        {
            Log.Information("{LogId} InstallConfigPage.retrieveGameSize()", LOG_ID);
            _spaceFreeCheckTaskCancel = new CancellationTokenSource();
            _spaceFreeCheckTask = Task.Factory.StartNew(() =>
            {
                int dots = 0;
                while (!_spaceFreeCheckTaskCancel.Token.IsCancellationRequested)
                {
                    lock (_spaceFreeCheckTaskCancel)
                    {
                        if (!_spaceFreeCheckTaskCancel.IsCancellationRequested)
                            SpaceReqMB = String.Format(UIStrings.INSTCFG_DiskSpaceRequiredText, String.Format(UIStrings.INSTCFG_RetrievingDiskSpace, new String('.', dots)));
                    }
                    // Cycles 0, 1, 2, 3, 0 dots, one step every 200 ms, so the text repeats every
                    // 800 ms.
                    dots = (dots+1)%4;
                    Thread.Sleep(200);
                }
                Log.Information("{LogId} InstallConfigPage retrieveGameSize complete", LOG_ID);
            },
            _spaceFreeCheckTaskCancel.Token);
        }

        /// <summary>
        /// Re-reads the free space of the selected root and updates both the text and the warning
        /// icon.
        /// </summary>
        private void refreshDirectory()
        {
            WpfUtil.UIInvoke(this, () =>
            {
                // Nothing selected yet means there is no drive to measure.
                if (this.InstallLocation == null) return;

                var freeSpace = getDriveSpaceFree(this.InstallLocation);
                // Same decimal megabyte rounding as the required size, e.g. 52,300,000,000 free
                // bytes shows 52300.
                SpaceAvailMB = String.Format(UIStrings.INSTCFG_DiskSpaceAvailableText, String.Format(UIStrings.INSTCFG_SpaceAvailMB, freeSpace/1000000));
                refreshAvailSpaceWarn();
            });
        }

        /// <summary>
        /// The warning shows only when the requirement exceeds free space; equal values count as
        /// enough, as in checkDriveSpaceSufficient.
        /// </summary>
        private void refreshAvailSpaceWarn()
        {
            bool spaceSufficient = _spaceReq <= getDriveSpaceFree(this.InstallLocation);
            ShowSpaceAvailWarn = spaceSufficient ? Visibility.Hidden : Visibility.Visible;
        }

        private long getDriveSpaceFree(string path)
        {
            // Measures the whole drive of the path, e.g. "D:\Games" is measured as "D:\".
            DriveInfo drive = new DriveInfo(System.IO.Path.GetPathRoot(path));
            // CD drives cause some problems, better to just report zero free space
            if (drive.DriveType == DriveType.CDRom)
            {
                return 0;
            }
            // Drives that are not ready also report zero free space
            if (!drive.IsReady)
            {
                return 0;
            }
            // Space available to the current user, which can be less than the drive's total free
            // space.
            return drive.AvailableFreeSpace;
        }

        private long getSpaceReq()
        {
            return _spaceReq;
        }

        private bool checkDriveSpaceSufficient()
        {
            return getDriveSpaceFree(this.InstallLocation) >= getSpaceReq();
        }

        private void btnGo_TestClick(object sender, RoutedEventArgs e)
        {
            Log.Information("{LogId} InstallConfigPage.btnGo_TestClick()", LOG_ID);
            WaitForSizeTextVisible = Visibility.Hidden;
            WaitForSizeTextVisible = Visibility.Visible;
        }

        /// <summary>
        /// Re-reads free space at click time, since it may have changed since the last refresh.
        /// </summary>
        private void btnGo_Click(object sender, RoutedEventArgs e)
        {
            Log.Information("{LogId} InstallConfigPage.btnGo_Click()", LOG_ID);
            if (checkDriveSpaceSufficient() == false)
            {
                if (OnError != null)
                    OnError(UIStrings.INSTCFG_NotEnoughDiskSpaceTitle, UIStrings.INSTCFG_NotEnoughDiskSpaceMsg, false);
                return;
            }
            
            InstallCfgResult = EInstallCfgResult.Install;

            // The product id, stripped of characters not allowed in a path, becomes the game's
            // folder name under the chosen root.
            var toGuid = SelectedGame.ProductId.Id;
            toGuid = WindowsUtil.RemoveInvalidPathnameChars(toGuid);
            if (String.IsNullOrEmpty(toGuid))
            {
                Log.Error("GuidPath for game '{GameId}' is null", SelectedGame.ToFullId());
                // A fallback name keeps the install path from ending in an empty folder name.
                toGuid = "unknown";
            }

            // Update install location with new install folder
            var newInstallLoc = WindowsUtil.EnsurePathHasValidEnding(InstallLocation, toGuid);
            // The built path goes only to the callback; InstallLocation keeps returning the bare
            // root.
            if (OnContinue != null)
                OnContinue(SelectedGame, newInstallLoc, InstallDesktopShortcut);
        }

        /// <summary>
        /// Refreshes when the list closes with no selection change while it was open, then re-arms
        /// the flag for the next opening.
        /// </summary>
        private void cbxInstallLocation_DropDownClosed(object sender, EventArgs e)
        {
            Log.Information("{LogId} InstallConfigPage.cbxInstallLocation_DropDownClosed()", LOG_ID);
            // Event sequence in order: selectionChanged, DropDownClosed
            // This event handler only cares about selectionChanged when the dropDown list was open
            if (_handleInstallLocation)
            {
                refreshDirectory();
            }
            _handleInstallLocation = true;
        }

        private void cbxInstallLocation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Log.Information("{LogId} InstallConfigPage.cbxInstallLocation_SelectionChanged()", LOG_ID);
            // Remembers whether this change came from the open list so DropDownClosed does not
            // refresh a second time.
            _handleInstallLocation = !((ComboBox)sender).IsDropDownOpen;
            refreshDirectory();
        }

        /// <summary>
        /// Only signals the owner; no result or state is changed here.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Log.Information("{LogId} InstallConfigPage.btnCancel_Click()", LOG_ID);
            if (this.OnCancel != null)
                this.OnCancel();
        }

        #region MVVM
        private Visibility _waitForSizeTextVisible;
        public Visibility WaitForSizeTextVisible
        {
            get { return _waitForSizeTextVisible; }
            set
            {
                _waitForSizeTextVisible = value;
                NotifyProp();
            }
        }

        private bool _downloadBtnEnabled;
        /// <summary>
        /// Bound to the install button's IsEnabled.
        /// </summary>
        public bool DownloadBtnEnabled
        {
            get { return _downloadBtnEnabled; }
            set
            {
                _downloadBtnEnabled = value;
                NotifyProp();
            }
        }

        /// <summary>
        /// Starts hidden, is shown by Activate and hidden again once the manifest arrives.
        /// </summary>
        private Visibility _testBtnVis = Visibility.Hidden;
        public Visibility TestBtnVis
        {
            get { return _testBtnVis; }
            set
            {
                _testBtnVis = value;
                NotifyProp();
            }
        }

        private string _gameNameText;
        public string SelectedGameText
        {
            get { return _gameNameText; }
            set
            {
                _gameNameText = value;
                NotifyProp();
            }
        }

        private string _spaceReqMB;
        public string SpaceReqMB
        {
            get { return _spaceReqMB; }
            set
            {
                _spaceReqMB = value;
                NotifyProp();
            }
        }

        private string _primaryLocation = "";
        public string PrimaryLocation
        {
            get { return _primaryLocation; }
            set 
            { 
                _primaryLocation = value;
                NotifyProp();
            }
        }

        private Visibility _showLocationAsReadOnlyVis = Visibility.Hidden;
        public Visibility ShowLocationAsReadOnlyVis
        {
            get { return _showLocationAsReadOnlyVis; }
            set
            {
                _showLocationAsReadOnlyVis = value;
                NotifyProp();
            }
        }

        /// <summary>
        /// Paired with ShowLocationAsReadOnlyVis; Activate always sets exactly one of the two to
        /// Visible.
        /// </summary>
        private Visibility _showLocationAsSelectableVis;
        public Visibility ShowLocationAsSelectableVis
        {
            get { return _showLocationAsSelectableVis; }
            set
            {
                _showLocationAsSelectableVis = value;
                NotifyProp();
            }
        }

        private Visibility _showSpaceAvailWarn;
        public Visibility ShowSpaceAvailWarn
        {
            get { return _showSpaceAvailWarn; }
            set
            {
                _showSpaceAvailWarn = value;
                NotifyProp();
            }
        }

        private string _spaceAvailMB;
        public string SpaceAvailMB
        {
            get { return _spaceAvailMB; }
            set
            {
                _spaceAvailMB = value;
                NotifyProp();
            }
        }

        private Visibility _spinnerVis;
        public Visibility SpinnerVis
        {
            get { return _spinnerVis; }
            set
            {
                _spinnerVis = value;
                NotifyProp();
            }
        }

        private string _cancelButtonText;
        public string CancelButtonText
        {
            get { return _cancelButtonText; }
            set
            {
                _cancelButtonText = value;
                NotifyProp();
            }
        }

        private string _downloadInstallButtonText;
        public string DownloadInstallButtonText
        {
            get { return _downloadInstallButtonText; }
            set
            {
                _downloadInstallButtonText = value;
                NotifyProp();
            }
        }

        private string _contactingServerText;
        public string ContactingServerText
        {
            get { return _contactingServerText; }
            set
            {
                _contactingServerText = value;
                NotifyProp();
            }
        }

        private string _createShortcutText;
        public string CreateShortcutText
        {
            get { return _createShortcutText; }
            set
            {
                _createShortcutText = value;
                NotifyProp();
            }
        }

        private string _installLocationText;
        public string InstallLocationText
        {
            get { return _installLocationText; }
            set
            {
                _installLocationText = value;
                NotifyProp();
            }
        }
        #endregion
    }
}
