/*
 * Shows one or more toasts inside a tray balloon and reports clicks on them. Each toast item has a
 * body button that contains close, primary, secondary and tertiary buttons. Every click is mapped
 * to a ToastButton value and sent to Laguna.Toasts with the Id of that item's
 * ToastNotificationData. Moving the mouse over an item resets the balloon's close timer, and
 * HidePopup closes the balloon that hosts the control.
 */
using System;
using System.Collections.Generic;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using Dratavo.Common.Base;
using Dratavo.Radium.Html;
using Dratavo.Common;
using Dratavo.Radium.Windows.Controls.NotifyIcon;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Desktop.Models.Toasts;
using Dratavo.Logging;
using System.Windows.Media.Animation;

namespace Dratavo.Radium.Windows.Toasts
{
    /// <summary>
    /// Interaction logic for ToastNotificationControl.xaml
    /// </summary>
    public partial class ToastNotificationControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty BalloonTextProperty =
            DependencyProperty.Register( "BalloonText", typeof( string ), typeof( ToastNotificationControl ), new FrameworkPropertyMetadata( "" ) );

        private bool isClosing;

        public ToastNotificationControl()
        {
            InitializeComponent();
            NotificationsList.ItemsSource = Laguna.Toasts.CurrentToasts;
            Loaded += ToastNotificationControl_Loaded;
        }

        #region INotifyPropertyChanged

        [field:NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns false and raises no notification when the new value equals the current one by
        /// the default comparer.
        /// </summary>
        protected bool SetField<T>( ref T field, T value, string propertyName )
        {
            if( EqualityComparer<T>.Default.Equals( field, value ) )
                return false;

            field = value;
            OnPropertyChanged( propertyName );

            return true;
        }

        protected virtual void OnPropertyChanged( string propertyName )
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if( handler != null )
            {
                handler( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }

        #endregion

        private void ToastNotificationControl_Loaded( object sender, RoutedEventArgs e )
        {
        }

        /// <summary>
        /// Queued through AppHelper.BeginInvoke rather than run inline; it does nothing when the
        /// control is not inside a taskbar icon balloon.
        /// </summary>
        public void HidePopup()
        {
            AppHelper.BeginInvoke( () =>
            {
                TaskbarIcon ti = TaskbarIcon.GetParentTaskbarIcon( this );
                if( ti != null )
                {
                    ti.CloseBalloon();
                }
            } );
        }

        public string BalloonText
        {
            get { return (string)GetValue( BalloonTextProperty ); }
            set { SetValue( BalloonTextProperty, value ); }
        }

        #region Handlers

        /// <summary>
        /// Keeps the balloon open while the user is pointing at a toast.
        /// </summary>
        private void grid_MouseEnter( object sender, MouseEventArgs e )
        {
            if( isClosing == true )
                return;

            var taskbarIcon = TaskbarIcon.GetParentTaskbarIcon( this );
            taskbarIcon.ResetBalloonCloseTimer();
        }

        /// <summary>
        /// The inner buttons sit inside the body button, so marking Click handled stops it from
        /// bubbling up and also being reported as a body click.
        /// </summary>
        private void CloseButton_Click( object sender, RoutedEventArgs e )
        {
            e.Handled = true;
            ClickButton( sender, ToastButton.Close );
        }

        /// <summary>
        /// Not marked handled, since it is the outermost button of the item.
        /// </summary>
        private void Body_Clicked( object sender, RoutedEventArgs e )
        {
            ClickButton( sender, ToastButton.Body );
        }

        private void PrimaryButton_Click( object sender, RoutedEventArgs e )
        {
            e.Handled = true;
            ClickButton( sender, ToastButton.Primary );
        }

        private void SecondaryButton_Click( object sender, RoutedEventArgs e )
        {
            e.Handled = true;
            ClickButton( sender, ToastButton.Secondary );
        }

        private void TertiaryButton_Click( object sender, RoutedEventArgs e )
        {
            e.Handled = true;
            ClickButton( sender, ToastButton.Tertiary );
        }

        /// <summary>
        /// Only ButtonEx senders are reported. Each item's buttons take the item's
        /// ToastNotificationData as their DataContext, and when it is missing the click is still
        /// raised with a null Id. Exceptions are logged so that a click never throws into WPF.
        /// </summary>
        private void ClickButton( object sender, ToastButton type )
        {
            try
            {
                var button = sender as Wpf.Controls.ButtonEx;
                if( button != null )
                {
                    var data = button.DataContext as ToastNotificationData;
                    Laguna.Toasts.RaiseToastButtonClicked( data == null ? null : data.Id, type );
                }
            }
            catch( Exception ex )
            {
                Logger.Error( ex );
            }
        }

        #endregion
    }
}
