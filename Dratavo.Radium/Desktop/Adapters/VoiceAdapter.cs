using System;
using System.Collections.Generic;
using Dratavo.Common;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;
using Dratavo.Radium.Voice;

namespace Dratavo.Radium.Desktop.Adapters
{
    /// <summary>Voice calls: joined from the front end; the call window's moves and clicks told back.</summary>
    public class VoiceAdapter
    {
        /// <summary>The call window was dropped at a new place (left, top), kept in the settings.</summary>
        public event EventHandler<CEventArgs<double, double>> SessionControlsWindowPositionUpdated;

        /// <summary>The user double-clicked the call window to open the call.</summary>
        public event EventHandler CallWindowClicked;

        public void JoinSession(string sessionId, CallContactType contactType, IEnumerable<VoiceUser> users)
        {
            VoiceManager.Instance.Join(sessionId, contactType, users);
        }

        public void RaiseSessionControlsWindowPositionUpdated(double left, double top)
        {
            var settings = Laguna.Settings.Settings ?? (Laguna.Settings.Settings = new LagunaUserSettings());
            var voice = settings.Voice ?? (settings.Voice = new LagunaVoiceSettings());
            var window = voice.SessionControlsWindow ?? (voice.SessionControlsWindow = new SessionControlsWindowSettings());
            window.PositionX = left;
            window.PositionY = top;
            SessionControlsWindowPositionUpdated?.Invoke(this, new CEventArgs<double, double>(left, top));
        }

        public void RaiseCallWindowClicked() => CallWindowClicked?.Invoke(this, EventArgs.Empty);
    }
}
