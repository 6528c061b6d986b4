/*
 * Shows a small call window while the user is in a voice session and keeps it in step with the
 * call. VoiceManager Connected and Disconnected events are queued through AppHelper.BeginInvoke to
 * Connect and Disconnect. These refresh the call fields via Load and attach or detach the per-call
 * user-list and game-process watchers. ShowToast is the single gate for display: ShouldShowToast
 * must pass, and _visible records that the toast was deliberately shown so a reconnect can bring
 * it back. Dragging saves the snapped position to config, and closing the window unhooks every
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Common.Extensions;
using Dratavo.Logging;
using Dratavo.Radium.Collections;
using Dratavo.Radium.Core;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Overlay;
using Dratavo.Radium.Overlay.Hooking;
using Dratavo.Radium.Settings;
using Dratavo.Radium.Voice;
using Dratavo.Radium.Windows.Helpers;
using Dratavo.Wpf.Controls;

namespace Dratavo.Radium.Windows.Toasts
{
    public partial class VoiceToastWindow : BaseWindow
    {
        public const double WindowWidth = 280;
        public const double WindowHeight = 74;
        /// <summary>
        /// Distance handed to SnapToScreen each time the toast is shown or dropped after a drag.
        /// </summary>
        private const int SnapDistance = 16;

        /// <summary>
        /// Fallback position centred on the primary screen, computed once in the constructor. It is
        /// used when no stored position exists and to decide whether a dragged position is raised
        /// as an update.
        /// </summary>
        private readonly WindowPosition _defaultPosition;
        /// <summary>
        /// Reports game processes starting and exiting. It only runs between Connect and Disconnect
        /// or window close, so outside a call no process callbacks reach the toast.
        /// </summary>
        private readonly ActionProcessWatcher _watcher;
        /// <summary>
        /// True after ShowToast actually showed the window and false only after HideToast.
        /// Disconnect, the dismiss path and the in-game hide use base.Hide and leave it set, which
        /// is what lets Connect show the toast again after a reconnect.
        /// </summary>
        private bool _visible;
        private string _inviteUrl;
        /// <summary>
        /// Session the user dismissed the toast for. ShouldShowToast refuses while the current
        /// SessionID equals it, and it is cleared when the session changes or the session-controls
        /// setting is turned off.
        /// </summary>
        private string _hiddenForSessionId;
        private CallState _callState;
        private VoiceUser _onlyOtherUser;
        private string _callMemberNames;
        /// <summary>
        /// Set by any LocationChanged and consumed on the next left mouse-up, so a plain click
        /// without movement neither snaps nor saves the position.
        /// </summary>
        private bool _locationChanged;

        public VoiceToastWindow()
        {
            // Must run first because it binds Width to WindowWidth, which the default position
            // reads. For example, a 1920-wide primary screen gives Left = (1920 - 280) / 2 = 820.
            InitializeComponent();
            _defaultPosition = GetDefaultWindowStartupPosition();
            _watcher = new ActionProcessWatcher(ProcessFound, ProcessExited);
            AttachEventHandlers();
            // Runs last because GetWindowStartupPosition falls back to _defaultPosition.
            SetWindowStartupPosition();
        }

        public string IsCloesdByUserForThisCall
        {
            get { return _inviteUrl; }
            set { SetField(ref _inviteUrl, value); }
        }

        public string HiddenForSessionID
        {
            get { return _hiddenForSessionId; }
            set { SetField(ref _hiddenForSessionId, value); }
        }

        public CallState CallState
        {
            get { return _callState; }
            set { SetField(ref _callState, value); }
        }

        public VoiceUser OnlyOtherUser
        {
            get { return _onlyOtherUser; }
            set { SetField(ref _onlyOtherUser, value); }
        }

        public string CallMemberNames
        {
            get { return _callMemberNames; }
            set { SetField(ref _callMemberNames, value); }
        }

        public void ShowToast()
        {
            // When ShouldShowToast fails nothing happens, and _visible keeps its previous value.
            if (ShouldShowToast())
            {
                CorrectOffScreenToast();
                base.Show();
                _visible = true;
            }
        }

        private bool ShouldShowToast()
        {
            // All five must hold: the session-controls setting is enabled (false is the config
            // default), no game is running, voice is connected, the user has not dismissed this
            // session, and the call type is not GuildText.
            return Laguna.Config(c => c.Settings.Voice.SessionControlsWindow.Enabled, false) &&
                   !ProcessManager.Instance.IsAnyGameRunning() &&
                   VoiceManager.Instance.IsConnected &&
                   VoiceManager.Instance.SessionID != HiddenForSessionID &&
                   VoiceManager.Instance.CallContactType != CallContactType.GuildText;
        }

        public void HideToast()
        {
            // This is the only place that clears _visible, so after it a reconnect will not reshow
            // the toast.
            base.Hide();
            _visible = false;
        }

        private void SetWindowStartupPosition()
        {
            var position = GetWindowStartupPosition();
            Left = position.Left;
            Top = position.Top;
        }

        private WindowPosition GetWindowStartupPosition()
        {
            // Missing X or Y coordinates become 0.0. When the resulting position IsDefault, the
            // computed centred default replaces it.
            var position = new WindowPosition
            {
                Left = Laguna.Config(c => c.Settings.Voice.SessionControlsWindow.PositionX ?? 0.0, 0.0),
                Top = Laguna.Config(c => c.Settings.Voice.SessionControlsWindow.PositionY ?? 0.0, 0.0)
            };

            return position.IsDefault() ? _defaultPosition : position;
        }

        private WindowPosition GetDefaultWindowStartupPosition()
        {
            // Centres horizontally on the primary screen using the window's current Width, with
            // Top fixed at -1.
            return new WindowPosition
            {
                Top = -1,
                Left = (SystemParameters.PrimaryScreenWidth - Width) / 2.0,
            };
        }

        private WindowPosition GetCurrentWindowPosition()
        {
            return new WindowPosition
            {
                Top = Top,
                Left = Left
            };
        }

        private void AttachEventHandlers()
        {
            // VoiceManager.Instance and VoiceSettings.Instance hold references to these handlers,
            // which keeps the window reachable until DetachEventHandlers runs on close.
            Loaded += Window_Loaded;
            LocationChanged += Window_LocationChanged;
            MouseUp += Window_MouseUp;
            Closed += Window_Closed;
            PreviewKeyDown += Window_PreviewKeyDown;

            VoiceManager.Instance.Connected += VoiceManager_Connected;
            VoiceManager.Instance.Disconnected += VoiceManager_Disconnected;

            VoiceSettings.Instance.PropertyChanged += VoiceSettings_PropertyChanged;
        }

        private void DetachEventHandlers()
        {
            Loaded -= Window_Loaded;
            LocationChanged -= Window_LocationChanged;
            MouseUp -= Window_MouseUp;
            Closed -= Window_Closed;
            PreviewKeyDown -= Window_PreviewKeyDown;

            VoiceManager.Instance.Connected -= VoiceManager_Connected;
            VoiceManager.Instance.Disconnected -= VoiceManager_Disconnected;

            VoiceSettings.Instance.PropertyChanged -= VoiceSettings_PropertyChanged;
        }

        /// <summary>
        /// Per-call hooks, attached in Connect and removed in Disconnect or on close. The attach
        /// and detach calls must stay paired.
        /// </summary>
        private void AttachCallEventHandlers()
        {
            VoiceManager.Instance.Users.Dispatched.CollectionChanged += Users_CollectionChanged;
            _watcher.Start();
        }

        private void DetachCallEventHandlers()
        {
            VoiceManager.Instance.Users.Dispatched.CollectionChanged -= Users_CollectionChanged;
            _watcher.Stop();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs on Loaded, once the native window exists. A failure is only logged.
                RemoveWindowFromTheAltTabMenu();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void RemoveWindowFromTheAltTabMenu()
        {
            AddWindowStyle(ExtendedWindowStyles.ToolWindow);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Both sets are detached here because a window closed mid-call never receives a
                // Disconnect to remove its per-call hooks.
                DetachEventHandlers();
                DetachCallEventHandlers();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load.");
            }
        }

        private void VoiceManager_Connected(object sender, EventArgs e)
        {
            try
            {
                // The work is queued through AppHelper.BeginInvoke rather than run inside the
                // VoiceManager callback. The try only covers the queuing, because Connect logs its
                // own failures.
                AppHelper.BeginInvoke(Connect);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void VoiceManager_Disconnected(object sender, CEventArgs<VoiceManagerState> e)
        {
            try
            {
                AppHelper.BeginInvoke(Disconnect);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void VoiceSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // Turning the setting off forgets a per-session dismissal, so re-enabling it can
                // show the toast again within the same session.
                if (!Laguna.Config(c => c.Settings.Voice.SessionControlsWindow.Enabled, false))
                {
                    HiddenForSessionID = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void Connect()
        {
            try
            {
                // Load runs before the handlers attach, so the call fields are filled even if the
                // user list never changes afterwards.
                Load();
                AttachCallEventHandlers();

                // Only a toast that was showing before the last disconnect is reshown. On a first
                // connection the toast stays hidden until ShowToast is called.
                if (_visible)
                {
                    ShowToast();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Connect.");
            }
        }

        private void Disconnect()
        {
            try
            {
                DetachCallEventHandlers();
                // base.Hide keeps _visible as it was, so the next Connect restores the toast.
                base.Hide();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Disconnect.");
            }
        }

        private void ProcessFound(ProcessEventArgs e)
        {
            try
            {
                AppHelper.BeginInvoke(CloseToastIfInGame);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Disconnect.");
            }
        }

        private void CloseToastIfInGame()
        {
            // Hides only when IsAnyGameRunning confirms a game and the toast is currently visible.
            // base.Hide leaves _visible untouched.
            if (ProcessManager.Instance.IsAnyGameRunning() && Visibility == Visibility.Visible)
            {
                base.Hide();
            }
        }

        private void ProcessExited(ProcessEventArgs e)
        {
            try
            {
                AppHelper.BeginInvoke(ShowToastIfGameEnded);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Disconnect.");
            }
        }

        private void ShowToastIfGameEnded()
        {
            // ShowToast re-evaluates ShouldShowToast, so if another game is still running the
            // toast stays hidden.
            ShowToast();
        }

        private void Users_CollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            try
            {
                Load();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load.");
            }
        }

        private void Load()
        {
            var users = VoiceManager.Instance.Users;

            // Runs first so that a new session clears an old dismissal before the call fields are
            // recomputed from the live user list.
            CheckForResetHiddenForSessionID();
            CallState = GetCallState(users);
            OnlyOtherUser = GetOnlyOtherUser(users);
            CallMemberNames = GetUserNames(users);
        }

        private void CheckForResetHiddenForSessionID()
        {
            // A null or whitespace ID means no dismissal and is left alone.
            if (!string.IsNullOrWhiteSpace(HiddenForSessionID) &&
                VoiceManager.Instance.SessionID != HiddenForSessionID)
            {
                HiddenForSessionID = null;
            }
        }

        private static CallState GetCallState(IList<VoiceUser> users)
        {
            // Maps by count alone: 1 gives OneUser and 2 gives TwoUsers. Every other count falls
            // to the default, so 4 gives MoreThanTwoUsers.
            switch (users.Count)
            {
                case 1:
                    return CallState.OneUser;
                case 2:
                    return CallState.TwoUsers;
                default:
                    return CallState.MoreThanTwoUsers;
            }
        }

        private static string GetUserNames(IEnumerable<VoiceUser> users)
        {
            // Drops the current user and joins the rest with ", ". For example, two other users X
            // and Y give "X, Y".
            var names = users.Where(u => !u.IsCurrentUser).Select(u => u.DisplayName);
            return string.Join(", ", names);
        }

        private static VoiceUser GetOnlyOtherUser(IEnumerable<VoiceUser> users)
        {
            // Returns null when nobody but the current user is in the list. With several others it
            // picks the first in list order.
            return users.FirstOrDefault(u => !u.IsCurrentUser);
        }

        private void Toast_OnClose(object sender, EventArgs e)
        {
            CloseToastForCurrentCall();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Escape)
                {
                    CloseToastForCurrentCall();
                    // Marks Escape as handled so the key goes no further once the toast is
                    // dismissed.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void CloseToastForCurrentCall()
        {
            // Recording the session before hiding is what stops ShouldShowToast from reshowing the
            // toast on a reconnect or game exit during this same session.
            HiddenForSessionID = VoiceManager.Instance.SessionID;
            base.Hide();
        }

        private void MuteMic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                VoiceManager.Instance.MuteMic();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load.");
            }
        }

        private void MuteCall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                VoiceManager.Instance.MuteSpeaker();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load.");
            }
        }

        private void Hangup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hangup is handed to TaskEx.TryRun, and LeaveCall logs its own failure. The
                // window therefore hides and the main window shows however the hang-up goes.
                LeaveCallAsync();
                Hide();
                ShowMainWindow();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load.");
            }
        }

        private static void LeaveCallAsync()
        {
            TaskEx.TryRun(LeaveCall);
        }

        private static void LeaveCall()
        {
            try
            {
                VoiceManager.Instance.Hangup();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load.");
            }
        }

        private static void ShowMainWindow()
        {
            // Nothing happens when there is no main window.
            WindowEx.MainWindow?.ShowWindow();
        }

        private void Window_WindowStateChanged(object sender, EventArgs e)
        {
            try
            {
                // Forces Normal whenever the toast is maximized or minimized, so it always keeps
                // its fixed toast size.
                if (WindowState == WindowState.Maximized || WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    // Only the left button drags. DragMove throws InvalidOperationException if the
                    // left button is no longer pressed, and the catch logs it.
                    DragMove();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            _locationChanged = true;
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left && _locationChanged)
                {
                    // Snaps first and then saves, so the stored position is the snapped one. The
                    // flag is cleared only after both steps.
                    CorrectOffScreenToast();
                    SaveWindowLocation();
                    _locationChanged = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void SaveWindowLocation()
        {
            var position = GetCurrentWindowPosition();

            // A position equal to the computed default is not raised as an update.
            if (!position.IsEqualTo(_defaultPosition))
            {
                Laguna.Voice.RaiseSessionControlsWindowPositionUpdated(position.Left, position.Top);
            }
        }

        private void CorrectOffScreenToast()
        {
            this.SnapToScreen(SnapDistance);
        }

        private void Toast_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ignores events a child already handled, and single clicks. Only a double-click
            // (ClickCount of 2 or more) opens the main window and raises RaiseCallWindowClicked.
            if (e.Handled) return;

            if (e.ClickCount < 2) return;

            ShowMainWindow();

            Laguna.Voice.RaiseCallWindowClicked();
        }

        private void MuteButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                e.Handled = true;
            }
        }
    }
}
