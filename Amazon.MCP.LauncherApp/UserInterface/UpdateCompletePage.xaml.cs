/*
 * Shows the finished-update screen for one game. Activate looks up the game from a product id over
 * the messenger hub, then fills the texts and box art that the page's XAML binds to. Each setter
 * raises NotifyProp so those bindings refresh. The Play and Back buttons only log and hand off to
 * the OnLaunch and OnBackToLibrary callbacks, which the hosting code assigns. Activate must have
 * succeeded first, so that SelectedGame is set.
 */
using Equ;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Plugin.UiCore.Model;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.LauncherApp.Util;
using Serilog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Amazon.MCP.LauncherApp.UserInterface
{
    /// <summary>
    /// Page which is shown when updating the game is complete
    /// </summary>
    public partial class UpdateCompletePage : PageCustom
    {
		/// <summary>
		/// the game being updated
		/// </summary>
		public Game SelectedGame { get; private set; }

		/// <summary>
		/// game box art image source
		/// </summary>
		public ImageSource BoxArtImageSource
		{
			get { return _boxArtImageSource; }
			// The XAML binds imgBoxArt to this by name, so the string passed to NotifyProp must
			// match the property name exactly.
			set { _boxArtImageSource = value; NotifyProp("BoxArtImageSource"); }
		}

		/// <summary>Ready to play string</summary>
		public string ReadyToPlayStr { get { return _readyToPlayStr; } private set { _readyToPlayStr = value; NotifyProp("ReadyToPlayStr"); } }

		/// <summary>Play button text</summary>
		public string PlayButtonText { get { return _playButtonText; } set { _playButtonText = value; NotifyProp("PlayButtonText"); } }

		/// <summary>Exit button text</summary>
		public string ExitButtonText { get { return _exitButtonText; } set { _exitButtonText = value; NotifyProp("ExitButtonText"); } }

		/// <summary>Open game when finished text</summary>
		public string OpenGameWhenFinishedText { get { return _openGameWhenFinishedText; } set { _openGameWhenFinishedText = value; NotifyProp("OpenGameWhenFinishedText"); } }

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="hub">messenger hub</param>
		/// <param name="gameImages">image provider</param>
		public UpdateCompletePage(IMessengerHub hub, GameImageProvider gameImages)
			: base()
		{
			// The image provider is stored before InitializeComponent, so it is already set by the
			// time Activate can run.
			_gameImages = gameImages;
			Hub = hub;
			InitializeComponent();
		}

		/// <summary>
		/// Activate
		/// </summary>
		/// <param name="productId">productId to update</param>
		public void Activate(ProductId productId)
        {
			Log.Information(LOG_ID + $" UpdateCompletePage.Activate({productId})");
			// When CheckActivate returns false, nothing on the page is touched. The lambda passed
			// to it calls Activate again with the same product id.
			if (!CheckActivate(() => Activate(productId)))
				return;

			//get the game
			Hub.Publish(new MsgFetchGameFromIdUIEvent(this, productId, g => SelectedGame = g));
			// A SelectedGame that is still null after the publish counts as a failed lookup. The
			// page reports a database error and leaves its texts unset.
			if (SelectedGame == null)
			{
				//shouldn't happen
				OnError(productId.Id, string.Format(UIStrings.DB_Error, string.Format(UIStrings.DB_ErrorDetailUpdating, productId.Id)), true);
				return;
			}

			PlayButtonText = UIStrings.STD_PlayBtn;
			ExitButtonText = UIStrings.STD_ExitBtn;
			OpenGameWhenFinishedText = UIStrings.UPDT_WhenFinishMsg;
			// UPDT_Ready is formatted with the game title as its only argument.
			ReadyToPlayStr = string.Format(UIStrings.UPDT_Ready, SelectedGame.Title);
			// The 90 and 120 passed here match the Width and Height of imgBoxArt in the page's
			// XAML.
			BoxArtImageSource = _gameImages.GetImage(SelectedGame.ProductIconUri, () =>
				{
					//no second chance currently/needed
				}, 90, 120);

		}

		#region Events

		/// <summary>
		/// called when the user clicks play
		/// </summary>
		public Action<ProductId> OnLaunch;

		/// <summary>
		/// called when user wants to go back to the library view
		/// </summary>
		public Action OnBackToLibrary;

		#endregion

		#region call backs

		/// <summary>
		/// called when play button clicked
		/// </summary>
		/// <param name="sender">object calling</param>
		/// <param name="e">event arguments</param>
		private void btnPlay_Click(object sender, RoutedEventArgs e)
		{
			Log.Information(LOG_ID + " UpdateCompletePage.btnPlay_Click()");
			// This passes the product id of the game that Activate resolved, so the handler knows
			// which game to start.
			OnLaunch?.Invoke(SelectedGame.ProductId);
		}

		/// <summary>
		/// called when back button clicked
		/// </summary>
		/// <param name="sender">object calling</param>
		/// <param name="e">event arguments</param>
		private void btnBack_Click(object sender, RoutedEventArgs e)
		{
			Log.Information(LOG_ID + " UpdateCompletePage.btnBack_Click()");
			OnBackToLibrary?.Invoke();
		}

		#endregion

		#region Privates

		/// <summary>
		/// These backing fields are written only through the property setters above, so every
		/// change raises its notification.
		/// </summary>
		private GameImageProvider _gameImages;
		private ImageSource _boxArtImageSource;
		private string _readyToPlayStr;
		private string _playButtonText;
		private string _exitButtonText;
		private string _openGameWhenFinishedText;

		#endregion


	}
}
