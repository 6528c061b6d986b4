/*
 * Shows one shared popup while a game is checking for updates or launching, and hides it for any
 * other status. Initialize hooks FuelHelper's launch-status event. Each event is queued through
 * AppHelper.BeginInvoke to a single lazily created window, which stores the status and title,
 * refreshes the bound Status text, and shows or hides itself. A hide asked for within two seconds
 * of showing is put off until two seconds have passed.
 */
using Dratavo.Common;
using Dratavo.Radium.Fuel;
using System;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using Dratavo.Common.Extensions;
using System.Windows.Interop;

namespace Dratavo.Radium.Windows
{
	/// <summary>
	/// Interaction logic for LaunchingGameWindow.xaml
	/// </summary>
	public partial class LaunchingGameWindow : Window, INotifyPropertyChanged
	{
		private string _gameTitle;

		private FuelLaunchStatus _launchStatus;

		/// <summary>
		/// Holds the last requested visibility, not whether the window is on screen. It is set at
		/// the end of ShowOrHideWindow, so both branches compare against the previous request.
		/// </summary>
		private bool _isOpen;

		private DateTime _showTime;

		private static LaunchingGameWindow Instance
		{
			get
			{
				return _instance.Value;
			}
		}

		/// <summary>
		/// Builds the window with its parameterless constructor on first access, which happens
		/// inside the delegate queued by ShowOrHide.
		/// </summary>
		private static readonly Lazy<LaunchingGameWindow> _instance = new Lazy<LaunchingGameWindow>();

		/// <summary>
		/// Until this runs, status changes never reach the popup. Each call adds another
		/// subscription.
		/// </summary>
		public static void Initialize()
		{
			FuelHelper.FuelLaunchStatusChanged += new EventHandler<FuelLaunchStatusChangedEventArgs>(FuelHelper_FuelLaunchStatusChanged);
		}

		private static void FuelHelper_FuelLaunchStatusChanged(object sender, FuelLaunchStatusChangedEventArgs e)
		{
			switch (e.LaunchStatus)
			{
			case FuelLaunchStatus.CheckingForUpdates:
			case FuelLaunchStatus.Launching:
				ShowOrHide(show: true, e);
				break;
			default:
				ShowOrHide(show: false, e);
				break;
			}
		}

		private static void ShowOrHide(bool show, FuelLaunchStatusChangedEventArgs e = null)
		{
			AppHelper.BeginInvoke(delegate
			{
				Instance.ShowOrHideWindow(show, e);
			});
		}

		public LaunchingGameWindow()
		{
			InitializeComponent();
			base.DataContext = this;
		}

		public string Status
		{
			get
			{
				if (_launchStatus == FuelLaunchStatus.CheckingForUpdates)
				{
					return "Checking for updates...";
				}
				if (!string.IsNullOrWhiteSpace(_gameTitle))
				{
					return $"Launching {_gameTitle}...";
				}
				return "Launching game...";
			}
		}

		private void SetState(FuelLaunchStatusChangedEventArgs e)
		{
			// Null arguments, as passed by a mouse click, reset the state to None with no title.
			FuelLaunchStatus fuelLaunchStatus = ((e != null) ? e.LaunchStatus : FuelLaunchStatus.None);
			string gameTitle = ((e != null) ? e.GameTitle : null);
			bool changed = _launchStatus != fuelLaunchStatus || _gameTitle != gameTitle;
			_launchStatus = fuelLaunchStatus;
			_gameTitle = gameTitle;
			if (changed)
			{
				OnPropertyChanged("Status");
			}
		}

		private void ShowOrHideWindow(bool show, FuelLaunchStatusChangedEventArgs e = null)
		{
			SetState(e);
			if (show && !_isOpen)
			{
				Show();
				Dratavo.Radium.Desktop.Laguna.Window.Focus(new WindowInteropHelper(this).Handle);
				_showTime = DateTime.UtcNow;
			}
			else if (!show && _isOpen)
			{
				// Example: a hide 500 ms after showing gives shownMilliseconds 500, so Hide runs after a further
				// 1500 ms, unless the window was shown again meanwhile. At 2000 ms or more it hides
				// at once.
				double shownMilliseconds = (DateTime.UtcNow - _showTime).TotalMilliseconds;
				if (shownMilliseconds >= 2000.0)
				{
					Hide();
				}
				else
				{
					TaskEx.Delay((int)(2000.0 - shownMilliseconds), delegate
					{
						AppHelper.BeginInvoke(delegate
						{
							if (!_isOpen)
							{
								Hide();
							}
						});
					}, null);
				}
			}
			_isOpen = show;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private void LaunchingGameWindow_MouseDown(object sender, MouseButtonEventArgs e)
		{
			ShowOrHideWindow(show: false);
		}
	}
}
