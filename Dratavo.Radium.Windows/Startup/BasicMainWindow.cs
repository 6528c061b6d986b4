/*
 * A hidden window is registered as the application's main window. It owns a nested tray-icon
 * wrapper that turns icon clicks, menu choices and balloon closes into its own events, and the
 * window answers those by showing the real UI or exiting. The wrapper also listens to the voice
 * manager directly, swapping the tray image and the context menu contents as calls connect,
 * disconnect, mute or transmit. The window subscribes to app activation, notification focus,
 * updater, plugin, settings and login events in its constructor and removes them in Dispose, so
 * those two lists must be kept in step. Toasts are shown as a custom balloon on the tray icon, and
 * a volatile flag tracks whether that balloon is believed open.
 */
#region Using Directives

using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Common.Extensions;
using Dratavo.Logging;
using Dratavo.Radium.BugReporting;
using Dratavo.Radium.Core;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Desktop.Models.Help;
using Dratavo.Radium.Enumerations;
using Dratavo.Radium.Localization;
using Dratavo.Radium.Networking;
using Dratavo.Radium.Notifications;
using Dratavo.Radium.Plugins;
using Dratavo.Radium.Settings;
using Dratavo.Radium.Utilities;
using Dratavo.Radium.Voice;
using Dratavo.Radium.Windows.Controls.NotifyIcon;
using Dratavo.Radium.Windows.Helpers;
using Dratavo.Radium.Windows.Toasts;
using Dratavo.ServiceClients.Contracts;
using Dratavo.UpdaterCore;
using Dratavo.Wpf.Controls;
using Dratavo.Wpf.Themes;
using EventArgs = System.EventArgs;

#endregion

namespace Dratavo.Radium.Windows.Startup
{
    #region Class: BasicMainWindow

    public class BasicMainWindow : WindowEx, IDisposable
    {
        #region Class: DratavoTaskbarIcon

        /// <summary>
        /// Wraps a tray icon and its context menu. It forwards user actions as plain events and
        /// keeps the menu and icon image in line with voice manager state.
        /// </summary>
        private class DratavoTaskbarIcon : IDisposable
        {
            #region Constructor: DratavoTaskbarIcon()

            /// <summary>
            ///     Initializes a new instance of the <see cref = "DratavoTaskbarIcon" /> class.
            /// </summary>
            public DratavoTaskbarIcon()
            {
                // Only Open and Exit take localized headers; the call-control headers are fixed
                // strings.
                _openMenuItem = new MenuItem { Header = L.TrayMenu_Open };
                _exitMenuItem = new MenuItem { Header = L.TrayMenu_Exit };
                _endCallItem = new MenuItem { Header = "End Call" };
                _muteMicItem = new MenuItem { Header = "Mute Microphone" };
                _muteCallItem = new MenuItem { Header = "Mute Sound" };
                _unmuteMicItem = new MenuItem { Header = "Unmute Microphone" };
                _unmuteCallItem = new MenuItem { Header = "Unmute Sound" };

                // Each handler attached here is detached again in Dispose, so a new menu item
                // needs a line in both places.
                _openMenuItem.Click += OpenMenuItem_Click;
                _exitMenuItem.Click += ExitMenuItem_Click;
                _endCallItem.Click += EndCallItem_Click;
                _muteMicItem.Click += MuteMicItem_Click;
                _muteCallItem.Click += MuteCallItem_Click;
                _unmuteCallItem.Click += UnmuteCallItem_Click;
                _unmuteMicItem.Click += UnmuteMicItem_Click;

                // Idle layout: Open, separator, Exit. Later changes clear and refill this same
                // collection rather than replacing it, so the context menu bound to it updates in
                // place.
                _menuItems.Add(_openMenuItem);
                _menuItems.Add(new Separator());
                _menuItems.Add(_exitMenuItem);

                // The tray icon starts with the default image loaded through a pack URI. SetIcon
                // later replaces it through the Icon property, not IconSource.
                _icon = new TaskbarIcon
                {
                    IconSource = GetImage(new Uri("pack://application:,,,/Twitch;component/Assets/Twitch.ico", UriKind.RelativeOrAbsolute)),
                    ToolTipText = L.Dratavo,
                    ContextMenu = new ContextMenu { ItemsSource = _menuItems }
                };

                _icon.TrayMouseClick += Icon_TrayMouseClick;
                _icon.TrayMouseDoubleClick += Icon_TrayMouseDoubleClick;
                _icon.BalloonClosed += Icon_BalloonClosed;

                // Menu changes caused by these voice events go through AppHelper.BeginInvoke
                // rather than touching the collection directly. The icon image is set in the
                // handler itself.
                VoiceManager.Instance.OnMuteSpeaker += VoiceManager_OnMuteSpeaker;
                VoiceManager.Instance.OnMuteUser += VoiceManager_OnMuteUser;
                VoiceManager.Instance.IsTransmittingChanged += VoiceManager_IsTransmittingChanged;
                VoiceManager.Instance.Connected += VoiceManager_Connected;
                VoiceManager.Instance.Disconnected += VoiceManager_Disconnected;
            }

            #endregion

            #region Fields

            private MenuItem _exitMenuItem;
            /// <summary>
            /// Set once by Dispose, so a second Dispose returns early and CloseBalloon does nothing
            /// afterwards.
            /// </summary>
            private bool _isDisposed;
            /// <summary>
            /// Bound as the context menu's ItemsSource, so adding or clearing entries changes what
            /// the menu shows. After construction it is only changed inside AppHelper.BeginInvoke
            /// callbacks.
            /// </summary>
            private ObservableCollection<Control> _menuItems = new ObservableCollection<Control>();
            private MenuItem _openMenuItem;
            private TaskbarIcon _icon;
            /// <summary>
            /// The mute and unmute items come in pairs. Only one item of each pair sits in the menu
            /// at a time, chosen by which items are passed to BuildVoiceMenu.
            /// </summary>
            private MenuItem _endCallItem;
            private MenuItem _muteMicItem;
            private MenuItem _muteCallItem;
            private MenuItem _unmuteMicItem;
            private MenuItem _unmuteCallItem;

            #endregion

            #region Event: ClickEvent

            /// <summary>
            /// Single click, double click and the Open item are raised separately, but the window
            /// answers all three by showing its UI.
            /// </summary>
            public event EventHandler Click;

            #endregion

            #region Event: DoubleClickEvent

            public event EventHandler DoubleClick;

            #endregion

            #region Event: OpenClickEvent

            public event EventHandler OpenClick;

            #endregion

            #region Event: ReportClickEvent

            public event EventHandler ReportClick;

            #endregion

            #region Event: ExitClickEvent

            public event EventHandler ExitClick;

            #endregion

            #region Event: BalloonClosedEvent

            /// <summary>
            /// Raised when the tray balloon closes; the window uses it to mark the toast popup as
            /// no longer shown.
            /// </summary>
            public event EventHandler BalloonClosed;

            #endregion

            #region Methods: Private

            /// <summary>
            /// Lays out the in-call menu: Open, separator, End Call, the given microphone item, the
            /// given sound item, separator, Exit. Callers choose the mute or unmute item of each
            /// pair; for example, after muting the microphone they pass _unmuteMicItem and
            /// _muteCallItem.
            /// </summary>
            private void BuildVoiceMenu(MenuItem muteMicItem, MenuItem muteCallItem)
            {
                try
                {
                    AppHelper.BeginInvoke(() =>
                        {
                            // Clearing first means repeated rebuilds never stack duplicate
                            // entries. Fresh Separator instances are made each time because one
                            // WPF element cannot appear twice in the same menu.
                            _menuItems.Clear();
                            _menuItems.Add(_openMenuItem);
                            _menuItems.Add(new Separator());
                            _menuItems.Add(_endCallItem);
                            _menuItems.Add(muteMicItem);
                            _menuItems.Add(muteCallItem);
                            _menuItems.Add(new Separator());
                            _menuItems.Add(_exitMenuItem);
                        });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            #endregion

            #region Event Handlers

            /// <summary>
            /// Runs from the Unmute Microphone item. It calls MuteMic on the voice manager, then
            /// rebuilds the menu with the Mute Microphone and Mute Sound items.
            /// </summary>
            private void UnmuteMicItem_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    VoiceManager.Instance.MuteMic();

                    AppHelper.BeginInvoke(() =>
                        {
                            _menuItems.Clear();
                            BuildVoiceMenu(_muteMicItem, _muteCallItem);
                        });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// Runs from the Unmute Sound item. It calls MuteCall, re-enables the unmute-microphone
            /// item that Mute Sound disabled, and rebuilds with both mute items.
            /// </summary>
            private void UnmuteCallItem_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    VoiceManager.Instance.MuteCall();

                    AppHelper.BeginInvoke(() =>
                        {
                            _menuItems.Clear();
                            _unmuteMicItem.IsEnabled = true;
                            BuildVoiceMenu(_muteMicItem, _muteCallItem);
                        });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// Runs from the Mute Sound item. It calls MuteCall, then shows Unmute Sound beside a
            /// disabled Unmute Microphone, so the microphone entry stays greyed while sound is
            /// muted.
            /// </summary>
            private void MuteCallItem_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    VoiceManager.Instance.MuteCall();

                    AppHelper.BeginInvoke(() =>
                        {
                            _menuItems.Clear();
                            _unmuteMicItem.IsEnabled = false;
                            BuildVoiceMenu(_unmuteMicItem, _unmuteCallItem);
                        });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// Runs from the Mute Microphone item. It calls MuteMic and swaps only the microphone
            /// entry, leaving Mute Sound in place.
            /// </summary>
            private void MuteMicItem_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    VoiceManager.Instance.MuteMic();

                    AppHelper.BeginInvoke(() =>
                        {
                            _menuItems.Clear();
                            BuildVoiceMenu(_unmuteMicItem, _muteCallItem);
                        });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// The menu is not reset here; the reset back to the idle layout happens in the
            /// Disconnected handler.
            /// </summary>
            private void EndCallItem_Click(object sender, RoutedEventArgs e)
            {
                try
                {
                    VoiceManager.Instance.Hangup(false);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// On any voice disconnect the icon goes back to the default image and the menu returns
            /// to the idle Open and Exit layout. SetIcon runs on the calling thread, while the menu
            /// change is queued.
            /// </summary>
            private void VoiceManager_Disconnected(object sender, CEventArgs<VoiceManagerState> e)
            {
                try
                {
                    SetIcon("Twitch.ico");

                    AppHelper.BeginInvoke(() =>
                        {
                            _menuItems.Clear();
                            _menuItems.Add(_openMenuItem);
                            _menuItems.Add(new Separator());
                            _menuItems.Add(_exitMenuItem);
                        });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// Picks the icon by priority: sound muted wins over microphone muted, which wins over
            /// transmitting. Otherwise the outline circle marks a connected but silent call. For
            /// example, with both PlaybackMuted and IsMuted true, the speaker-mute icon is shown.
            /// The menu is then rebuilt with both mute items and the unmute-microphone item
            /// re-enabled.
            /// </summary>
            private void VoiceManager_Connected(object sender, EventArgs e)
            {
                try
                {
                    if (VoiceManager.Instance.PlaybackMuted)
                    {
                        SetIcon("speakerMute.ico");
                    }
                    else if (VoiceManager.Instance.IsMuted)
                    {
                        SetIcon("micMute.ico");
                    }
                    else if (VoiceManager.Instance.IsTransmitting)
                    {
                        SetIcon("circle.ico");
                    }
                    else
                    {
                        SetIcon("circleOutline.ico");
                    }

                    AppHelper.BeginInvoke(() =>
                        {
                            _menuItems.Clear();
                            _unmuteMicItem.IsEnabled = true;
                            BuildVoiceMenu(_muteMicItem, _muteCallItem);
                        });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// Transmit changes only touch the icon when neither microphone nor sound is muted, so
            /// a mute icon is never overwritten here. The icon is a filled circle while
            /// transmitting, an outline when connected and quiet, and the default image when not
            /// connected.
            /// </summary>
            private void VoiceManager_IsTransmittingChanged(object sender, EventArgs<bool> e)
            {
                try
                {
                    if (!VoiceManager.Instance.IsMuted && !VoiceManager.Instance.PlaybackMuted)
                    {
                        if (e.Value)
                        {
                            SetIcon("circle.ico");
                        }
                        else if (VoiceManager.Instance.IsConnected)
                        {
                            SetIcon("circleOutline.ico");
                        }
                        else
                        {
                            SetIcon("Twitch.ico");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// Acts only when the muted user is the current user and PlaybackMuted is false. The
            /// user is read from Value; the bool
            /// value is not read. If IsMuted is false at this point, the microphone-mute icon is
            /// set; otherwise the icon falls back to transmit or connection state.
            /// </summary>
            private void VoiceManager_OnMuteUser(object sender, CEventArgs<VoiceUser, bool> e)
            {
                try
                {
                    if (e.Value.IsCurrentUser && !VoiceManager.Instance.PlaybackMuted)
                    {
                        if (!VoiceManager.Instance.IsMuted)
                        {
                            SetIcon("micMute.ico");
                        }
                        else if (VoiceManager.Instance.IsTransmitting)
                        {
                            SetIcon("circle.ico");
                        }
                        else if (VoiceManager.Instance.IsConnected)
                        {
                            SetIcon("circleOutline.ico");
                        }
                        else
                        {
                            SetIcon("Twitch.ico");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// When PlaybackMuted is true, the icon shows transmit or connection state in the same
            /// order as elsewhere. When it is false, the speaker-mute icon is set.
            /// </summary>
            private void VoiceManager_OnMuteSpeaker(object sender, EventArgs e)
            {
                try
                {
                    if (VoiceManager.Instance.PlaybackMuted)
                    {
                        if (VoiceManager.Instance.IsTransmitting)
                        {
                            SetIcon("circle.ico");
                        }
                        else if (VoiceManager.Instance.IsConnected)
                        {
                            SetIcon("circleOutline.ico");
                        }
                        else
                        {
                            SetIcon("Twitch.ico");
                        }
                    }
                    else
                    {
                        SetIcon("speakerMute.ico");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// Loads the named file from the app's Assets resources and assigns it as the tray
            /// image. A null resource result leaves the current icon unchanged, and any exception
            /// is logged and also leaves it unchanged.
            /// </summary>
            private void SetIcon(string icon)
            {
                try
                {
                    var fileResource = Application.GetResourceStream(new Uri("pack://application:,,,/Twitch;component/Assets/" + icon, UriKind.RelativeOrAbsolute));
                    if (fileResource == null)
                    {
                        return;
                    }
                    // The icon copies the image, so the stream is closed and the replaced icon
                    // freed.
                    using (var stream = fileResource.Stream)
                    {
                        var previous = _icon.Icon;
                        _icon.Icon = new System.Drawing.Icon(stream);
                        previous?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            #endregion

            #region Methods: Public

            /// <summary>
            ///     Releases unmanaged and - optionally - managed resources
            /// </summary>
            public void Dispose()
            {
                try
                {
                    // The guard makes repeated Dispose calls harmless.
                    if (_isDisposed)
                    {
                        return;
                    }
                    _isDisposed = true;

                    // Every subscription the constructor made on menu items, the icon and the voice
                    // manager is removed before the references are cleared.
                    _openMenuItem.Click -= OpenMenuItem_Click;
                    _exitMenuItem.Click -= ExitMenuItem_Click;
                    _endCallItem.Click -= EndCallItem_Click;
                    _muteMicItem.Click -= MuteMicItem_Click;
                    _muteCallItem.Click -= MuteCallItem_Click;
                    _unmuteCallItem.Click -= UnmuteCallItem_Click;
                    _unmuteMicItem.Click -= UnmuteMicItem_Click;

                    _icon.TrayMouseClick -= Icon_TrayMouseClick;
                    _icon.TrayMouseDoubleClick -= Icon_TrayMouseDoubleClick;
                    _icon.BalloonClosed -= Icon_BalloonClosed;

                    VoiceManager.Instance.OnMuteSpeaker -= VoiceManager_OnMuteSpeaker;
                    VoiceManager.Instance.OnMuteUser -= VoiceManager_OnMuteUser;
                    VoiceManager.Instance.IsTransmittingChanged -= VoiceManager_IsTransmittingChanged;
                    VoiceManager.Instance.Connected -= VoiceManager_Connected;
                    VoiceManager.Instance.Disconnected -= VoiceManager_Disconnected;

                    _openMenuItem = null;
                    _exitMenuItem = null;
                    _endCallItem = null;
                    _muteMicItem = null;
                    _muteCallItem = null;
                    _unmuteCallItem = null;
                    _unmuteMicItem = null;

                    // The icon is disposed last, after its handlers are detached.
                    _icon.Dispose();
                    _icon = null;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            /// <summary>
            /// Passes straight through to the tray icon. The window stores the returned bool as
            /// _toastPopupValid, and a null timeout is forwarded as given.
            /// </summary>
            public bool ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
            {
                return _icon.ShowCustomBalloon(balloon, animation, timeout);
            }

            /// <summary>
            /// Returns at once after Dispose, when _icon is already null.
            /// </summary>
            public void CloseBalloon()
            {
                if (_isDisposed)
                {
                    return;
                }
                _icon.CloseBalloon();
            }

            #endregion

            #region Event Raisers

            /// <summary>
            /// Each raiser forwards the original sender and args, and the null check skips raising
            /// when nobody is subscribed.
            /// </summary>
            private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
            {
                if (OpenClick != null)
                {
                    OpenClick(sender, e);
                }
            }

            private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
            {
                if (ExitClick != null)
                {
                    ExitClick(sender, e);
                }
            }

            private void Icon_TrayMouseClick(object sender, RoutedEventArgs e)
            {
                if (Click != null)
                {
                    Click(sender, e);
                }
            }

            private void Icon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
            {
                if (DoubleClick != null)
                {
                    DoubleClick(sender, e);
                }
            }

            private void Icon_BalloonClosed(object sender, EventArgs e)
            {
                if (BalloonClosed != null)
                {
                    BalloonClosed(sender, e);
                }
            }

            #endregion

            #region Utility Methods

            /// <summary>
            ///     Loads an image from the given URI.
            /// </summary>
            private static ImageSource GetImage(Uri uri)
            {
                // BitmapImage only accepts property changes between BeginInit and EndInit, so
                // UriSource must be set inside that bracket.
                var result = new System.Windows.Media.Imaging.BitmapImage();
                result.BeginInit();
                result.UriSource = uri;
                result.EndInit();
                return result;
            }

            #endregion
        }

        #endregion

        #region Fields

        /// <summary>
        /// Owned by this window: created in the constructor and disposed in Dispose.
        /// </summary>
        private DratavoTaskbarIcon _dratavoNotifyIcon;
        /// <summary>
        /// Lazy, so the voice toast window is only built the first time a focus, activation or
        /// state handler reads the VoiceToastWindow property.
        /// </summary>
        private readonly Lazy<VoiceToastWindow> _voiceToastWindowLazy;
        private WindowState _windowState;
        /// <summary>
        /// A single control is reused for every toast. ToastsOnToastsUpdated shows it inside the
        /// tray balloon and hides it when no toasts remain.
        /// </summary>
        private readonly ToastNotificationControl _toastNotification = new ToastNotificationControl();
        /// <summary>
        /// True while the toast balloon is believed open. It is cleared on balloon close, on a
        /// toast position change or when the toast list is empty, and set from ShowCustomBalloon's
        /// result. Marked volatile since several event handlers read and write it.
        /// </summary>
        private volatile bool _toastPopupValid;
        /// <summary>
        /// Static so other code can reach the window handle through InstanceHandle. It stays
        /// IntPtr.Zero until the constructor has forced the handle to exist.
        /// </summary>
        private static IntPtr _instanceHandle = IntPtr.Zero;

        #endregion

        #region Properties

        public static IntPtr InstanceHandle
        {
            get { return _instanceHandle; }
        }

        /// <summary>
        /// Counts the window as focused only if it reports focus and is not minimized.
        /// </summary>
        public bool IsReallyFocused
        {
            get
            {
                return IsFocused &&
                    (WindowState != WindowState.Minimized);
            }
        }

        #endregion

        #region Constructor: BasicMainWindow()

        /// <summary>
        ///     Initializes a new instance of the <see cref = "BasicMainWindow" /> class.
        /// </summary>
        public BasicMainWindow()
        {
            // The window is kept out of the taskbar and collapsed; it only hosts the tray icon and
            // app-wide handlers.
            ShowInTaskbar = false;
            Visibility = Visibility.Collapsed;

            // Only the factory is stored here; the toast window itself is not created yet.
            _voiceToastWindowLazy = new Lazy<VoiceToastWindow>(() => new VoiceToastWindow());

            // The tray icon is created outside the try block below, so its events are wired even
            // if a later subscription throws partway.
            _dratavoNotifyIcon = new DratavoTaskbarIcon();
            _dratavoNotifyIcon.Click += DratavoNotifyIcon_Click;
            _dratavoNotifyIcon.DoubleClick += DratavoNotifyIcon_TrayMouseDoubleClick;
            _dratavoNotifyIcon.OpenClick += DratavoNotifyIcon_OpenClick;
            _dratavoNotifyIcon.ReportClick += DratavoNotifyIcon_ReportClick;
            _dratavoNotifyIcon.ExitClick += DratavoNotifyIcon_ExitClick;
            _dratavoNotifyIcon.BalloonClosed += DratavoNotifyIcon_BalloonClosed;

            try
            {
                Application.Current.Activated += Current_Activated;
                Application.Current.Deactivated += Current_Deactivated;
                // Both the WPF application and the base class's MainWindow are pointed at this
                // hidden window.
                Application.Current.MainWindow = this;
                MainWindow = this;
                BaseSingleton<ServiceProxy>.Instance.ServiceDisconnected += ServiceProxy_ServiceDisconnected;
                BaseSingleton<NotificationManager>.Instance.WindowGotFocus += NotificationManager_WindowGotFocus;
                BaseSingleton<ClientUpdater>.Instance.ClientUpdating += ClientUpdater_ClientUpdating;
                Laguna.Toasts.ToastsUpdated += ToastsOnToastsUpdated;

                PluginManager.Instance.PluginsChanged += PluginManager_PluginsChanged;
                // Subscribing before calling SignalLoaded means a PluginsChanged event raised
                // during that call still reaches this window.
                PluginManager.Instance.SignalLoaded();

                BaseSingleton<NotificationManager>.Instance.WindowGotFocus += NotificationManager_WindowGotFocus;
                BaseSingleton<NotificationManager>.Instance.WindowLostFocus += NotificationManager_WindowLostFocus;
                BaseSettings<GlobalSettings>.Instance.ToastPositionChanged += GlobalSettings_ToastPositionChanged;

                VoiceManager.Instance.Disconnected += VoiceManager_Disconnected;
                Networking.ServiceProxy.Instance.LoginComplete += ServiceProxy_LoginComplete;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // Started through TaskEx.TryRun; the constructor does not wait on the returned task.
            TryMoveUpdater();

            // EnsureHandle creates the native window handle without showing the window, so Handle
            // is valid for _instanceHandle even though the window stays collapsed.
            var helper = new WindowInteropHelper(this);
            helper.EnsureHandle();

            _instanceHandle = Handle;

            //Ensures that we can capture power events.
            PowerManager.Instance.Initialize();
        }

        #endregion

        #region Methods: Public Virtual

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            // Tray icon cleanup has its own try, so a failure there still lets the remaining
            // unsubscriptions run.
            try
            {
                _dratavoNotifyIcon.Click -= DratavoNotifyIcon_Click;
                _dratavoNotifyIcon.DoubleClick -= DratavoNotifyIcon_TrayMouseDoubleClick;
                _dratavoNotifyIcon.OpenClick -= DratavoNotifyIcon_OpenClick;
                _dratavoNotifyIcon.ReportClick -= DratavoNotifyIcon_ReportClick;
                _dratavoNotifyIcon.ExitClick -= DratavoNotifyIcon_ExitClick;
                _dratavoNotifyIcon.BalloonClosed -= DratavoNotifyIcon_BalloonClosed;

                _dratavoNotifyIcon.Dispose();
                _dratavoNotifyIcon = null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to cleanly dispose tray icon.");
            }

            ViewManager.Instance.Dispose();

            // Mirrors the constructor's subscriptions; a handler added there must also be removed
            // here.
            Application.Current.Activated -= Current_Activated;
            Application.Current.Deactivated -= Current_Deactivated;
            BaseSingleton<ServiceProxy>.Instance.ServiceDisconnected -= ServiceProxy_ServiceDisconnected;
            Laguna.Toasts.ToastsUpdated -= ToastsOnToastsUpdated;
            BaseSingleton<NotificationManager>.Instance.WindowGotFocus -= NotificationManager_WindowGotFocus;
            BaseSingleton<NotificationManager>.Instance.WindowLostFocus -= NotificationManager_WindowLostFocus;
            BaseSingleton<ClientUpdater>.Instance.ClientUpdating -= ClientUpdater_ClientUpdating;

            PluginManager.Instance.PluginsChanged -= PluginManager_PluginsChanged;
            BaseSingleton<NotificationManager>.Instance.WindowGotFocus -= NotificationManager_WindowGotFocus;
            BaseSettings<GlobalSettings>.Instance.ToastPositionChanged -= GlobalSettings_ToastPositionChanged;

            VoiceManager.Instance.Disconnected -= VoiceManager_Disconnected;
            Networking.ServiceProxy.Instance.LoginComplete -= ServiceProxy_LoginComplete;
        }

        /// <summary>
        /// An empty toast list hides the popup and clears the flag. Otherwise the balloon is shown
        /// only if it is not already believed open. For example, going from 0 to 1 toasts shows the
        /// balloon, 1 to 2 does nothing here, and 2 to 0 hides it and resets the flag.
        /// </summary>
        private void ToastsOnToastsUpdated(object sender, EventArgs eventArgs)
        {
            if (Laguna.Toasts.CurrentToasts.Count == 0)
            {
                _toastPopupValid = false;
                _toastNotification.HidePopup();
                return;
            }

            if (!_toastPopupValid)
            {
                // Storing the result means a failed show leaves the flag false, so the next update
                // tries again.
                _toastPopupValid = _dratavoNotifyIcon.ShowCustomBalloon(_toastNotification, PopupAnimation.Fade, null);
            }
        }

        /// <summary>
        /// Refuses while the client is stopping, so a tray click during shutdown only logs a
        /// warning. Otherwise it moves the client state to ShowWindow and calls
        /// Laguna.Window.RaiseShowWindow.
        /// </summary>
        public override void ShowWindow()
        {
            if (CoreManager.State == EClientState.Stopping)
            {
                Logger.Warn("Attempted to show main window, after shutdown.");
                return;
            }

            CoreManager.ChangeState(EClientState.ShowWindow);
            Laguna.Window.RaiseShowWindow();
        }

        #endregion

        #region Methods: Private

        /// <summary>
        /// Runs App.PrepareShutdown and blocks this handler for up to 10000 ms (10 seconds). A
        /// timeout is turned into an exception so it is logged the same way as a failure, and the
        /// handler returns normally either way.
        /// </summary>
        private void ClientUpdater_ClientUpdating(object sender, EventArgs e)
        {
            try
            {
                var task = TaskEx.TryRun(App.PrepareShutdown);
                // Wait returns false on timeout without cancelling the task, so PrepareShutdown
                // may still be running after the error is logged.
                if (task.Wait(10000))
                {
                    return;
                }
                throw new Exception("Prepare shutdown timed out!");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to prepare shutdown during client update, after 10 seconds. 2");
            }
        }

        /// <summary>
        /// Copies the updater from the data folder over any copy in the application folder, then
        /// deletes the source. If the copy throws, the delete is skipped and the file stays in
        /// place for the next start.
        /// </summary>
        private static void TryMoveUpdater()
        {
            TaskEx.TryRun(() =>
                {
                    try
                    {
                        var updaterPath = Path.Combine(RadiumApp.DataPath, "ValreZa.exe");
                        if (File.Exists(updaterPath))
                        {
                            Logger.Info("Moving updater to correct folder.");

                            var applicationPath = Path.Combine(RadiumApp.ApplicationPath, "ValreZa.exe");
                            // Passing true lets the copy overwrite an existing updater in the
                            // application folder.
                            File.Copy(updaterPath, applicationPath, true);
                            File.Delete(updaterPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Failed to move updater to bin folder.", ex);
                    }
                });
        }

        /// <summary>
        /// Handles the "switch-branch" command, whose text must parse as a ReleaseTypes name. Empty
        /// text returns silently, and text that does not parse is logged as a warning. The startup
        /// argument is not read here. Enum.TryParse as called here is case-sensitive.
        /// </summary>
        private void SetUpdatePreference(string command, bool startup)
        {
            try
            {
                if (command.IsNullOrEmpty())
                {
                    return;
                }
                ReleaseTypes releaseType;
                if (!Enum.TryParse(command, out releaseType))
                {
                    Logger.Warn("Failed to change update preference.", new { PreferredReleaseType = command });
                    return;
                }

                // Both placeholders receive the lowercased enum name. Only a Yes answer reaches
                // SwitchBranch; any other answer leaves the branch unchanged.
                if (MessageBox.Show(string.Format("Are you sure you want to try the {0}? Twitch must restart in order to update to {0}", releaseType.ToString().ToLowerInvariant()), "Twitch", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    BaseSingleton<ClientUpdater>.Instance.SwitchBranch(releaseType);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Plugin changes are queued through AppHelper.BeginInvoke before the views are reloaded.
        /// </summary>
        private void PluginManager_PluginsChanged(object sender, PluginsChangedEventArgs e)
        {
            AppHelper.BeginInvoke(() => ReloadPluginViews());
        }

        /// <summary>
        /// Reloading only re-signals the plugin manager. Both the plugin-change handler and
        /// LoginComplete route through here.
        /// </summary>
        public void ReloadPluginViews()
        {
            PluginManager.Instance.SignalLoaded();
        }

        /// <summary>
        /// Only a timeout disconnect reports an error here. The tray wrapper separately resets its
        /// icon and menu for every disconnect.
        /// </summary>
        private void VoiceManager_Disconnected(object sender, CEventArgs<VoiceManagerState> e)
        {
            if (e.Value == VoiceManagerState.Timeout)
            {
                AppHelper.BeginInvoke(() =>
                    {
                        ShowError(L.Voice_ErrorTitle_Timeout, L.Voice_Error_Timeout);
                    });
            }
        }

        /// <summary>
        /// Reports the title and description through Laguna.Help.RaiseNotifyAppError as an
        /// AppErrorType.Unexpected error.
        /// </summary>
        public static void ShowError(string title, string description, string buttonLabel = "Done", Action postModalAction = null)
        {
            Laguna.Help.RaiseNotifyAppError(AppErrorType.Unexpected, title, description);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Single click, double click and the Open item all lead to ShowWindow. Each handler has
        /// its own try, so a failure is logged instead of escaping into the tray icon's event
        /// dispatch.
        /// </summary>
        private void DratavoNotifyIcon_Click(object sender, EventArgs e)
        {
            try
            {
                ShowWindow();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void DratavoNotifyIcon_TrayMouseDoubleClick(object sender, EventArgs e)
        {
            try
            {
                ShowWindow();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void DratavoNotifyIcon_OpenClick(object sender, EventArgs e)
        {
            try
            {
                ShowWindow();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Submits a general report with fixed text and confirms with a message box. The finally
        /// block flushes the logger whether or not submission throws.
        /// </summary>
        private void DratavoNotifyIcon_ReportClick(object sender, EventArgs e)
        {
            try
            {
                BugReportingHelper.SubmitUserReport("User submitted bug report via the Tray", BugReportType.General, "Unknown");

                MessageBox.Show("Thank you!  Your bug report has been submitted.", "Twitch");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            finally
            {
                Logger.Flush();
            }
        }

        /// <summary>
        /// The exit is logged before RadiumApp.Shutdown is called.
        /// </summary>
        private void DratavoNotifyIcon_ExitClick(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("User exiting from tray icon.");

                RadiumApp.Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// A service disconnect closes any open tray balloon. The call is queued and has its own
        /// try because it runs later, outside this handler's try scope.
        /// </summary>
        private void ServiceProxy_ServiceDisconnected(object sender, CEventArgs<bool, string> e)
        {
            AppHelper.BeginInvoke(() =>
                {
                    try
                    {
                        _dratavoNotifyIcon.CloseBalloon();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                });
        }

        /// <summary>
        /// Exposes the shared toast control to other code in this assembly.
        /// </summary>
        internal ToastNotificationControl ToastNotificationControl
        {
            get { return _toastNotification; }
        }

        /// <summary>
        /// Clearing the flag makes the next toast update show the balloon again.
        /// </summary>
        private void DratavoNotifyIcon_BalloonClosed(object sender, EventArgs e)
        {
            try
            {
                _toastPopupValid = false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// A changed toast position marks the current balloon as stale, so the next toast update
        /// calls ShowCustomBalloon again.
        /// </summary>
        protected void GlobalSettings_ToastPositionChanged(object sender, EventArgs e)
        {
            try
            {
                _toastPopupValid = false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// The first read creates the VoiceToastWindow through the Lazy; later reads return that
        /// same instance.
        /// </summary>
        private VoiceToastWindow VoiceToastWindow
        {
            get { return _voiceToastWindowLazy.Value; }
        }
        
        /// <summary>
        /// When the notification manager reports that focus was gained, the voice toast is hidden
        /// unless this window is minimized.
        /// </summary>
        private void NotificationManager_WindowGotFocus(object sender, EventArgs e)
        {
            try
            {
                AppHelper.BeginInvoke(() =>
                {
                    if (WindowState != WindowState.Minimized)
                    {
                        VoiceToastWindow.HideToast();
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// ShowToast is queued from inside a queued callback, so it runs only after a second pass
        /// through AppHelper.BeginInvoke.
        /// </summary>
        private void NotificationManager_WindowLostFocus(object sender, EventArgs e)
        {
            try
            {
                AppHelper.BeginInvoke(() =>
                {
                    AppHelper.BeginInvoke(() =>
                    {
                        VoiceToastWindow.ShowToast();
                    });
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Hides the voice toast whenever the new state is anything other than minimized.
        /// </summary>
        private void OnStateChanged(WindowState newState)
        {
            try
            {
                if (newState != WindowState.Minimized)
                {
                    AppHelper.BeginInvoke(() =>
                    {
                        VoiceToastWindow.HideToast();
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Deactivating the app always shows the voice toast.
        /// </summary>
        private void Current_Deactivated(object sender, EventArgs e)
        {
            try
            {
                AppHelper.BeginInvoke(() =>
                {
                    VoiceToastWindow.ShowToast();
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Activating the app hides the voice toast only if this window is focused and not
        /// minimized, so activation through another window leaves the toast visible.
        /// </summary>
        private void Current_Activated(object sender, EventArgs e)
        {
            try
            {
                AppHelper.BeginInvoke(() =>
                {
                    if (WindowState != WindowState.Minimized && IsFocused)
                    {
                        VoiceToastWindow.HideToast();
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void ServiceProxy_LoginComplete(object sender, EventArgs e)
        {
            try
            {
                LoginComplete();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        #endregion

        #region Methods: Public

        /// <summary>
        /// Reloads plugin views, stamps Utility.DateInteractive with the current UTC time, runs
        /// commands queued so far, then registers "switch-branch". The two try blocks are separate,
        /// so a plugin reload failure does not stop command processing.
        /// </summary>
        public void LoginComplete()
        {
            try
            {
                ReloadPluginViews();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            try
            {
                Utility.DateInteractive = DateTime.UtcNow;
                CommandProcessor.ProcessQueuedCommands();
                // The cast picks the Action<string, bool> form for the method group. False is
                // passed as the third argument to Register.
                CommandProcessor.Register("switch-branch", (Action<string, bool>)SetUpdatePreference, false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to complete login UI process.");
            }
        }

        #endregion
    }

    #endregion
}
