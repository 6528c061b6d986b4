/*
 * The client's icon in the notification area, on the Windows Forms tray icon. Left clicks and
 * double clicks are raised as the routed events TrayMouseClick and TrayMouseDoubleClick; a right
 * click opens the ContextMenu at the mouse. A custom balloon is any element shown in a popup in the
 * toast corner of the screen (GlobalSettings.ToastPosition); while it is shown, the element and
 * what it contains find the icon through GetParentTaskbarIcon. With a timeout the balloon closes
 * by itself, unless the timer is reset; BalloonClosed is raised whenever it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Dratavo.Common.Base;
using Dratavo.Radium.Settings;
using WinForms = System.Windows.Forms;

namespace Dratavo.Radium.Windows.Controls.NotifyIcon
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayMouseClickEvent =
            EventManager.RegisterRoutedEvent("TrayMouseClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly RoutedEvent TrayMouseDoubleClickEvent =
            EventManager.RegisterRoutedEvent("TrayMouseDoubleClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly RoutedEvent BalloonClosedEvent =
            EventManager.RegisterRoutedEvent("BalloonClosed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        /// <summary>Set on a shown balloon and inherited by its content.</summary>
        public static readonly DependencyProperty ParentTaskbarIconProperty =
            DependencyProperty.RegisterAttached("ParentTaskbarIcon", typeof(TaskbarIcon), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        private readonly WinForms.NotifyIcon _notifyIcon = new WinForms.NotifyIcon();
        private readonly DispatcherTimer _balloonTimer = new DispatcherTimer();
        private Popup _balloon;
        private ImageSource _iconSource;
        private bool _isDisposed;

        public TaskbarIcon()
        {
            _notifyIcon.MouseClick += NotifyIcon_MouseClick;
            _notifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
            _notifyIcon.Visible = true;
            _balloonTimer.Tick += (s, e) => CloseBalloon();
        }

        public event RoutedEventHandler TrayMouseClick
        {
            add { RoutedEventHelper.AddHandler(this, TrayMouseClickEvent, value); }
            remove { RoutedEventHelper.RemoveHandler(this, TrayMouseClickEvent, value); }
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add { RoutedEventHelper.AddHandler(this, TrayMouseDoubleClickEvent, value); }
            remove { RoutedEventHelper.RemoveHandler(this, TrayMouseDoubleClickEvent, value); }
        }

        public event RoutedEventHandler BalloonClosed
        {
            add { RoutedEventHelper.AddHandler(this, BalloonClosedEvent, value); }
            remove { RoutedEventHelper.RemoveHandler(this, BalloonClosedEvent, value); }
        }

        public System.Drawing.Icon Icon
        {
            get { return _notifyIcon.Icon; }
            set { _notifyIcon.Icon = value; }
        }

        /// <summary>An icon image from the application's resources (a pack URI).</summary>
        public ImageSource IconSource
        {
            get { return _iconSource; }
            set
            {
                _iconSource = value;
                var resource = value == null ? null : Application.GetResourceStream(new Uri(value.ToString(), UriKind.RelativeOrAbsolute));
                Icon = resource == null ? null : new System.Drawing.Icon(resource.Stream);
            }
        }

        /// <summary>Shown when the mouse rests on the icon; Windows takes at most 63 characters.</summary>
        public string ToolTipText
        {
            get { return _notifyIcon.Text; }
            set { _notifyIcon.Text = value; }
        }

        public static TaskbarIcon GetParentTaskbarIcon(DependencyObject element)
        {
            return (TaskbarIcon)element.GetValue(ParentTaskbarIconProperty);
        }

        /// <summary>Shows balloon in place of any balloon shown; false once the icon is disposed.</summary>
        public bool ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            if (_isDisposed)
            {
                return false;
            }

            CloseBalloon();
            balloon.SetValue(ParentTaskbarIconProperty, this);

            var workArea = SystemParameters.WorkArea;
            var position = BaseSettings<GlobalSettings>.Instance.ToastPosition;
            var left = position == ToastPosition.BottomLeft || position == ToastPosition.TopLeft;
            var top = position == ToastPosition.TopLeft || position == ToastPosition.TopRight;
            // The popup keeps itself on the screen, so a corner point puts it in that corner.
            _balloon = new Popup
            {
                Child = balloon,
                AllowsTransparency = true,
                PopupAnimation = animation,
                Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = left ? workArea.Left : workArea.Right,
                VerticalOffset = top ? workArea.Top : workArea.Bottom,
                StaysOpen = true,
                IsOpen = true
            };

            if (timeout.HasValue)
            {
                _balloonTimer.Interval = TimeSpan.FromMilliseconds(timeout.Value);
                _balloonTimer.Start();
            }
            return true;
        }

        /// <summary>Starts the balloon's timeout over, when it has one.</summary>
        public void ResetBalloonCloseTimer()
        {
            if (_balloonTimer.IsEnabled)
            {
                _balloonTimer.Stop();
                _balloonTimer.Start();
            }
        }

        public void CloseBalloon()
        {
            _balloonTimer.Stop();
            if (_balloon == null)
            {
                return;
            }

            var balloon = _balloon;
            _balloon = null;
            balloon.IsOpen = false;
            balloon.Child?.ClearValue(ParentTaskbarIconProperty);
            balloon.Child = null;
            RoutedEventHelper.RaiseEvent(this, new RoutedEventArgs(BalloonClosedEvent));
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            CloseBalloon();
            _isDisposed = true;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        private void NotifyIcon_MouseClick(object sender, WinForms.MouseEventArgs e)
        {
            if (e.Button == WinForms.MouseButtons.Left)
            {
                RoutedEventHelper.RaiseEvent(this, new RoutedEventArgs(TrayMouseClickEvent));
            }
            else if (e.Button == WinForms.MouseButtons.Right && ContextMenu != null)
            {
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            }
        }

        private void NotifyIcon_MouseDoubleClick(object sender, WinForms.MouseEventArgs e)
        {
            if (e.Button == WinForms.MouseButtons.Left)
            {
                RoutedEventHelper.RaiseEvent(this, new RoutedEventArgs(TrayMouseDoubleClickEvent));
            }
        }
    }
}
