/*
 * Drives the update-progress screen for one game. Activate looks up the game and its install info
 * over the hub, builds a TransferTimer and subscribes to download, install and launch messages.
 * Only then does it publish the request that starts the download and install. Byte counts reported
 * for folders under the game's install directory feed BytesReceived and BytesTotal, whose setters
 * call refreshInstallPct to rebuild the status text, time estimate and progress value. The timer
 * runs only from the manifest-download start until a failure or game-ready message, and Deactivate
 * disposes it; clicks and readiness go out through the public Action callbacks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Amazon.MCP.LauncherApp.Util;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.LauncherApp.Messages;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.Plugin.Download.Messages;
using Amazon.MCP.Plugin.Entitlement.Messages;
using Amazon.MCP.Plugin.Launcher.Messages;
using Amazon.MCP.Plugin.UiCore.Model;
using Amazon.MCP.Common.Messages;
using Equ;
using Amazon.MCP.Common.Utilities;
using Serilog;

namespace Amazon.MCP.LauncherApp.UserInterface
{
    /// <summary>
    /// Interaction logic for UpdateProgressPage.xaml
    /// </summary>
    public partial class UpdateProgressPage : PageCustom, ITransferedBytes
    {
		/// <summary>
		/// product being updated
		/// </summary>
		public Game SelectedGame { get; private set; }

		/// <summary>
		/// install info for game being updated
		/// </summary>
		public GameInstallInfo InstallInfo { get; private set; }

		/// <summary>
		/// timer used to monitor update speed/bps
		/// </summary>
		public TransferTimer DownloadsTimer { get; private set; }

		/// <summary>
		/// update process is ready to launch the game
		/// after it has been given the go ahead, maybe stop the timer
		/// </summary>
		public Action<ProductId, bool> OnGameReady;

		/// <summary>
		/// callback after user cancels the update
		/// </summary>
		public Action OnCancelRequest;

		/// <summary>
		/// callback after user minimizes the update
		/// </summary>
		public Action OnMinimized;

		/// <summary>
		/// called when pause/resume is clicked
		/// </summary>
		public Action<bool> OnPauseStateChanged;

		/// <summary>Event to notify of overall download %</summary>
		public Action<double> OnOverallPctProgressChanged;

		/// <summary>Whether to launch the game when it becomes ready</summary>
		public bool LaunchOnComplete
		{
			get { return _launchOnComplete; }
			// The checkbox in the XAML binds to this one-way, so it only shows the value and a
			// click on it does not change it.
			private set { _launchOnComplete = value; NotifyProp("LaunchOnComplete"); }
		}


		/// <summary>Game box art image</summary>
		public ImageSource BoxArtImageSource
		{
			get { return _boxArtImageSource; }
			set { _boxArtImageSource = value; NotifyProp("BoxArtImageSource"); }
		}

		/// <summary>bytes received so far</summary>
		public long BytesReceived
		{
			get { return _bytesReceived; }
			// Every change recomputes the status and progress display, including resets to zero.
			private set { _bytesReceived = value; refreshInstallPct(); }
		}

		/// <summary>total bytes to receive</summary>
		public long BytesTotal
		{
			get { return _bytesTotal; }
			private set { _bytesTotal = value; refreshInstallPct(); }
		}

		/// <summary>Minimize button text</summary>
		public string MinimizeButtonText { get { return _minimizeButtonText; } set { _minimizeButtonText = value; NotifyProp("MinimizeButtonText"); } }

		/// <summary>Cancel button text</summary>
		public string CancelButtonText { get { return _cancelButtonText; } set { _cancelButtonText = value; NotifyProp("CancelButtonText"); } }

		/// <summary>Open game when finished text</summary>
		public string OpenGameWhenFinishedText { get { return _openGameWhenFinishedText; } set { _openGameWhenFinishedText = value; NotifyProp("OpenGameWhenFinishedText"); } }

		/// <summary>Percentage of total download that is complete
		/// range is 0.0 to 1.0</summary>
		public double DownloadProgressPct
		{
			// The zero check avoids dividing by zero before the total is known. For example, 50 of
			// 200 bytes gives 0.25.
			get { return _bytesTotal > 0 ? (double)_bytesReceived / _bytesTotal : 0; }
		}

		/// <summary>Percentage of overall process that is complete
		/// This includes download, installing and registration
		/// so is in steps, only includes download for now</summary>
		public double OverallProgressPct
		{
			get { return DownloadProgressPct + 0 + 0; }
		}

		/// <summary>Percentage of total download that is complete in 0.0-1.0 range form</summary>
		public double RenderedProgressPct
		{
			get
			{
				return DownloadProgressPct;
			}
		}

		/// <summary>
		/// Status string
		/// </summary>
		public string StatusStr
		{
			get { return _statusStr; }
			private set { _statusStr = value; NotifyProp("StatusStr"); }
		}

		/// <summary>
		/// Whether to show bouncing progress bar
		/// </summary>
		public bool ProgressIsIndeterminate
		{
			get { return _progressIsIndeterminate; }
			set { _progressIsIndeterminate = value; NotifyProp("ProgressIsIndeterminate"); }
		}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="hub">messenger hub</param>
		/// <param name="gameImages">image provider</param>
		public UpdateProgressPage(IMessengerHub hub, GameImageProvider gameImages)
			: base()
		{
			Hub = hub;
			_gameImages = gameImages;
			InitializeComponent();
		}

		/// <summary>
		/// Activate
		/// </summary>
		/// <param name="productId">productId to update</param>
		/// <param name="launchOnComplete">whether to launch game when it 
		/// becomes ready for play</param>
		public void Activate(ProductId productId, bool launchOnComplete=true)
		{
			Log.Information(LOG_ID + " UpdateProgressPage.Activate()");
			if (!CheckActivate(() => Activate(productId, launchOnComplete)))
				return;

			// refreshInstallPct compares the timer's sample count against this value before it
			// shows a time estimate.
			_minTimerSamples = 40; // 40 = two seconds
			LaunchOnComplete = launchOnComplete;

			//get the game
			Hub.Publish(new MsgFetchGameFromIdUIEvent(this, productId, g => SelectedGame = g));

			//get the install information
			Hub.Publish(new MsgFetchGameInstallInfoFromIdUIEvent(this, productId, g => InstallInfo = g));

			// Both lookups must have filled their properties. If either is still null, the page
			// reports an error and returns before any timer or subscription is created.
			if ((SelectedGame == null) || (InstallInfo == null))
			{
				//shouldn't happen
				OnError(productId.Id, string.Format(UIStrings.DB_Error, string.Format(UIStrings.DB_ErrorDetailUpdating, productId.Id)), true);
				return;
			}

			//setup vars
			BoxArtImageSource = _gameImages.GetImage(SelectedGame.ProductIconUri, () =>
				{
					//no second chance currently/needed
				}, 90, 120);
			StatusStr = UIStrings.INSTPROG_PreparingDownload;
			MinimizeButtonText = UIStrings.INSTPROG_MinimizeBtn;
			CancelButtonText = UIStrings.STD_CancelBtn;
			OpenGameWhenFinishedText = UIStrings.UPDT_WhenFinishMsg;

			ProgressIsIndeterminate = false;

			const int SAMPLE_RATE_MS = 120;
			const float SECONDS_FOR_AVG = 2f;
			const int MAX_SAMPLES = 120;
			// The page passes itself as the ITransferedBytes argument.
			DownloadsTimer = new TransferTimer(this, SAMPLE_RATE_MS, SECONDS_FOR_AVG, MAX_SAMPLES, true);
			// The timer starts disabled. It is enabled only when MessageDownloadingManifestStarted
			// arrives for this game's entitlement.
			DownloadsTimer.IsEnabled = false;

			// The listeners are registered before the download request is published, so early
			// progress messages are not missed.
			startEventListeners();

			var installDir = InstallInfo.InstallDirectory;
			string installRoot;

			try
			{
				// For example, C:\Games\Foo gives C:\Games. For a drive root such as C:\,
				// GetParent returns null and .FullName throws; the catch then falls back to the
				// install directory itself.
				installRoot = System.IO.Directory.GetParent(InstallInfo.InstallDirectory).FullName;

			}
			catch (Exception e)
			{
				Log.Error(e, $"Couldn't get parent path of {installDir}");
				installRoot = InstallInfo.InstallDirectory;
			}

			// send download request
			publish(new MsgBeginDownloadAndInstallUIEvent(this, SelectedGame, true, installRoot, installDir));
		}

		/// <summary>
		/// called when page is deactivated
		/// </summary>
		public override void Deactivate()
		{
			// The timer is disposed and then nulled, so a later refreshInstallPct skips the
			// time-estimate branch instead of using a disposed timer.
			base.Deactivate();

			DownloadsTimer?.Dispose();
			DownloadsTimer = null;
		}

		#region subscriptions

		/// <summary>
		/// start event listeners
		/// </summary>
		void startEventListeners()
		{
			subscribe<MessageTotalBytesNeededForDownload>(msg =>
			{
				this.UIInvoke(() =>
				{
					// BytesTotal is set first and BytesReceived reset after it. The last refresh
					// therefore sees 0 percent and shows the preparing-download text.
					BytesTotal = msg.Bytes;
					BytesReceived = 0;
				});
			});

			subscribe<MessageUpdateOperationProgress>(msg =>
			{
				// Both paths get a trailing slash before the case-insensitive prefix test, so
				// C:\Games\Foo matches C:\Games\Foo\data\ but not C:\Games\FooBar\.
				if (WindowsUtil.EnsureTrailingSlash(msg.Folder).StartsWith(WindowsUtil.EnsureTrailingSlash(InstallInfo.InstallDirectory), StringComparison.InvariantCultureIgnoreCase))
				{
					// BytesDelta is added onto BytesReceived inside applyOperationProgress, so
					// each message counts as an increment rather than as a running total.
					this.UIInvoke(() => applyOperationProgress(msg.BytesDelta, msg.BytesTotal, msg.Operation));
				}
			});

			subscribe<MessageDownloadingManifestStarted>(msg =>
			{
				if (msg.EntitlementId == SelectedGame.EntitlementId)
				{
					DownloadsTimer.IsEnabled = true;
				}
			});

			subscribe<MessageInstallUpdateProductFailed>(msg =>
			{
				Log.Information(LOG_ID + " MessageInstallUpdateProductFailed " + $"{msg?.Id} {msg?.Result}");

				// Failures that arrive while the page is inactive are only logged.
				if (!IsActive)
					return;

				if (msg.Id == SelectedGame.ProductId)
				{
					DownloadsTimer.IsEnabled = false; // failed, so stop progress				
				}
			});

			subscribe<MessageLaunchProductFailed>(msg =>
			{
				Log.Information(LOG_ID + " MessageLaunchProductFailed " + $"{msg?.Id}  {msg?.Result}");

				// nothing to do, MessageInstallUpdateProductFailed handles this
			});


			subscribe<MessageLaunchGameReady>(msg =>
			{
				if (msg.ProductId == SelectedGame.ProductId)
				{
					// Stopping the timer and raising OnGameReady go through UIInvoke as two
					// separate calls, in this order. The handler receives LaunchOnComplete so it
					// can decide whether to launch.
					this.UIInvoke(() => DownloadsTimer.IsEnabled = false);
					this.UIInvoke(() => OnGameReady(SelectedGame.ProductId, LaunchOnComplete));
				}
			});

			subscribe<GameInstallingMessage>(msg =>
			{
				if (msg.ProductId == SelectedGame.ProductId)
				{
					this.UIInvoke(() =>
					{
						StatusStr = string.Format(UIStrings.INSTPROG_StartingUpdate, SelectedGame.Title);
						// This switches to the bouncing bar for the install phase. Any later byte
						// update at 1% or more turns it off again in refreshInstallPct.
						ProgressIsIndeterminate = true;
					});
				}
			});

		}
		#endregion

		/// <summary>
		/// apply patch progress
		/// </summary>
		/// <param name="bytesDelta">bytes</param>
		/// <param name="totalBytes">bytes</param>
		/// <param name="action">action</param>
		private void applyOperationProgress(long bytesDelta, long totalBytes, string action)
		{
			// Only the first argument is used; the setter of BytesReceived triggers the display
			// refresh.
			BytesReceived += bytesDelta;
		}

		// refresh install display and raise event
		void refreshInstallPct()
		{
			// This holds the remaining megabytes. For example, a 300 MiB total
			// with 100 MiB received gives 200.0.
			var mbRemaining = (BytesTotal - BytesReceived) / 1024.0 / 1024.0;

			// This branch also covers a BytesTotal of zero, because DownloadProgressPct returns 0
			// then.
			if (DownloadProgressPct == 0)
			{
				ProgressIsIndeterminate = false;
				StatusStr = UIStrings.INSTPROG_PreparingDownload;
			}
			else if ((DownloadsTimer != null))
			{
				string timeEstimate;

				// guarantee ~2 seconds before giving time estimate
				if (DownloadsTimer.BytesReceivedHistory.Count < _minTimerSamples)
				{
					timeEstimate = UIStrings.INSTPROG_CalculatingTimeRemaining;
				}
				else
				{
					// For example, an estimate of 125.3 rounds up to 126, which splits into 2
					// minutes and 6 seconds.
					int sec = (int)Math.Ceiling(DownloadsTimer.EstimateSecLeft(mbRemaining));

					// break into min:sec
					int min = sec / 60;
					sec = sec % 60;
					// Below full progress the minute shown is at least 1. An estimate of 45
					// seconds gives min 0, which is raised to 1.
					if (RenderedProgressPct < 1.0f)
					{
						// if at least one second is expected, show a current minute
						min = Math.Max(1, min);
					}

					// Estimates of 120 minutes or more show as "120+". The seconds are passed as
					// the first format argument and the minute text as the second.
					string timeStr = (min >= MaxMinutesRemainingDisplay) ? $"{MaxMinutesRemainingDisplay}+"
																		 : $"{min}";
					timeEstimate = string.Format(UIStrings.INSTPROG_TimeRemainingMinAndSeconds, sec, timeStr);
				}

				// Once the download reaches 100%, the status switches to the starting-update text
				// instead of a percentage.
				if (DownloadProgressPct >= 1.0)
				{
					StatusStr = string.Format(UIStrings.INSTPROG_StartingUpdate, SelectedGame.Title);
				}
				else
				{
					// The percentage is rounded to a whole number, so 0.456 shows as 46.
					StatusStr = string.Format(UIStrings.UPDT_Progress, (int)Math.Round(RenderedProgressPct * 100), timeEstimate);
				}

			}

			// is it time to stop the bouncy progress bar?
			if (DownloadProgressPct >= 0.01f)
				ProgressIsIndeterminate = false;

			OnOverallPctProgressChanged?.Invoke(OverallProgressPct);
			// RenderedProgressPct has no setter, so its change is announced by name to refresh the
			// ProgressBar binding.
			NotifyPropByName("RenderedProgressPct");
		}

		#region call backs

		/// <summary>
		/// cancel call back
		/// </summary>
		/// <param name="sender">object calling</param>
		/// <param name="e">event arguments</param>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Log.Information(LOG_ID + " UpdateProgressPage.btnCancel_Click()");
			OnCancelRequest?.Invoke();
		}

		/// <summary>
		/// minimize button
		/// </summary>
		/// <param name="sender">object calling</param>
		/// <param name="e">event arguments</param>
		private void btnMinimize_Click(object sender, RoutedEventArgs e)
		{
			Log.Information(LOG_ID + " UpdateProgressPage.btnMinimize_Click()");
			OnMinimized();
		}

		#endregion

		#region privates

		/// <summary>
		/// Maximum amount of time remaining to show in the UI; once it goes over, it'll display "120+" as time
		/// </summary>
		public static int MaxMinutesRemainingDisplay = 120;

		/// <summary>Status string</summary>
		private string _statusStr;

		/// <summary>Whether to render install progress in bouncy mode</summary>
		private bool _progressIsIndeterminate;
		private long _bytesReceived;
		private long _bytesTotal;
		private GameImageProvider _gameImages;
		private ImageSource _boxArtImageSource;
		private string _minimizeButtonText;
		private string _cancelButtonText;
		private string _openGameWhenFinishedText;
		/// <summary>
		/// This is set in Activate and read in refreshInstallPct as the sample threshold before any
		/// time estimate is shown.
		/// </summary>
		private int _minTimerSamples;

		#endregion

		/// <summary>
		/// The true default matches the default of Activate's launchOnComplete parameter.
		/// </summary>
		private bool _launchOnComplete = true;
	}
}
