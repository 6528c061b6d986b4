/*
 * Shows the install-finished page. Activate uses the same deferred-activation guard and hub lookup
 * as the config page, then fills the ready text and box art. The two buttons only forward to
 * OnLaunch, with the game's product id, or OnBackToLibrary.
 */
using System;
using System.Security;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Amazon.MCP.LauncherApp.Util;
using Amazon.MCP.Common.Contracts;

using Amazon.MCP.LauncherApp.UserInterface.Dialogs;
using Amazon.MCP.LauncherApp.Models;
using Amazon.MCP.Plugin.UiCore.Model;
using Serilog;

namespace Amazon.MCP.LauncherApp.UserInterface
{
    /// <summary>
    /// Interaction logic for InstallCompletePage.xaml
    /// </summary>
    public partial class InstallCompletePage : PageCustom
    {
        private GameImageProvider _gameImages;
        /// <summary>
        /// Called with the product id of the game found in Activate.
        /// </summary>
        public Action<ProductId> OnLaunch;
        public Action OnBackToLibrary;
        public Game SelectedGame {get; private set;}

        public InstallCompletePage(InstallUpdateMainWindow mainWindow, IMessengerHub hub, GameImageProvider gameImages)
            : base()
        {
            InitializeComponent();
            Hub = hub;
            _gameImages = gameImages;
        }

        /// <summary>
        /// Does nothing if the page is already active; before the page is loaded it replays itself
        /// from the Loaded event.
        /// </summary>
        public void Activate(ProductId productId)
        {
            Log.Information("{LogId} InstallCompletePage.Activate({ProductId})", LOG_ID, productId);
            if (!CheckActivate(() => { Activate(productId); return; })) return;

            // The null check below expects the hub to run this callback before Publish returns.
            Hub.Publish(new MsgFetchGameFromIdUIEvent(this, productId, game => SelectedGame = game));
            if (SelectedGame == null)
            {
                this.OnError(productId.Id, String.Format(UIStrings.DB_Error, String.Format(UIStrings.DB_ErrorDetailInstalling, productId.Id)), true);
                return;
            }

            PlayButtonText = UIStrings.STD_PlayBtn;
            ExitButtonText = UIStrings.STD_ExitBtn;
            // Falls back to the product id when the game has no title.
            ReadyToPlayText = String.Format(UIStrings.INSTCOMP_Ready, (SelectedGame.Title ?? SelectedGame.ProductId.Id));
            // Requested at 128 by 170, the same size as the box-art image element; the load
            // callback does nothing.
            BoxArtImageSource = _gameImages.GetImage(SelectedGame.ProductIconUri, () => { }, 128, 170);
        }

        #region MVVM
        private ImageSource _boxArtImageSource;
        public ImageSource BoxArtImageSource
        {
            get { return _boxArtImageSource; }
            set
            {
                _boxArtImageSource = value;
                NotifyProp();
            }
        }

        private string _readyToPlayText;
        public string ReadyToPlayText
        {
            get { return _readyToPlayText; }
            set
            {
                _readyToPlayText = value;
                NotifyProp();
            }
        }

        private string _playButtonText;
        public string PlayButtonText
        {
            get { return _playButtonText; }
            set
            {
                _playButtonText = value;
                NotifyProp();
            }
        }

        private string _exitButtonText;
        public string ExitButtonText
        {
            get { return _exitButtonText; }
            set
            {
                _exitButtonText = value;
                NotifyProp();
            }
        }
        #endregion

        #region Button Control Methods / Events
        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            Log.Information("{LogId} InstallCompletePage.btnPlay_Click()", LOG_ID);
            // SelectedGame is only set after a successful Activate, so this button relies on
            // Activate having found the game.
            if (OnLaunch != null)
                OnLaunch(SelectedGame.ProductId);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            Log.Information("{LogId} InstallCompletePage.btnBack_Click()", LOG_ID);
            if (OnBackToLibrary != null)
                OnBackToLibrary();
        }
        #endregion
    }
}
