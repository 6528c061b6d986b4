/*
 * The user's voice call. The front end joins a session through Laguna.Voice; the voice service
 * carries it and tells when the microphone transmits or the session is lost. Mute requests are
 * announced (OnMuteUser, OnMuteSpeaker) before the new state is set, and the mute state is kept in
 * VoiceSettings across calls. Hanging up, or losing the session, raises Disconnected with the
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dratavo.Common;
using Dratavo.Common.Base;
using Dratavo.Logging;
using Dratavo.Radium.Collections;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Settings;
using Dratavo.VoiceService;

namespace Dratavo.Radium.Voice
{
    /// <summary>Why a call ended.</summary>
    public enum VoiceManagerState
    {
        Disconnected,
        Timeout
    }

    /// <summary>Who a call is with.</summary>
    public enum CallContactType
    {
        Friend,
        Group,
        GuildVoice,
        GuildText
    }

    /// <summary>How many people a call has, the user included.</summary>
    public enum CallState
    {
        OneUser,
        TwoUsers,
        MoreThanTwoUsers
    }

    public class VoiceUser
    {
        public string DisplayName { get; set; }
        public bool IsCurrentUser { get; set; }
    }

    public class VoiceManager : BaseSingleton<VoiceManager>
    {
        private static readonly LogCategory Logger = new LogCategory("VoiceManager");

        private readonly VoiceServiceClient _service = new VoiceServiceClient();

        public VoiceManager()
        {
            _service.TransmittingChanged += Service_TransmittingChanged;
            _service.TimedOut += (s, e) => Hangup(true);
        }

        public event EventHandler Connected;

        public event EventHandler<CEventArgs<VoiceManagerState>> Disconnected;

        /// <summary>The user asked to mute or unmute the call's sound; raised before it changes.</summary>
        public event EventHandler OnMuteSpeaker;

        /// <summary>A user's microphone is to be muted (true) or unmuted; raised before it changes.</summary>
        public event EventHandler<CEventArgs<VoiceUser, bool>> OnMuteUser;

        public event EventHandler<EventArgs<bool>> IsTransmittingChanged;

        public bool IsConnected { get; private set; }

        public bool IsTransmitting { get; private set; }

        /// <summary>The user's microphone is muted.</summary>
        public bool IsMuted => VoiceSettings.Instance.MicrophoneMuted;

        /// <summary>The call's sound is muted.</summary>
        public bool PlaybackMuted => VoiceSettings.Instance.PlaybackMuted;

        public string SessionID { get; private set; }

        public CallContactType CallContactType { get; private set; }

        /// <summary>Everyone in the call, the user included.</summary>
        public DispatchedCollection<VoiceUser> Users { get; } = new DispatchedCollection<VoiceUser>();

        private VoiceUser CurrentUser => Users.FirstOrDefault(u => u.IsCurrentUser) ?? new VoiceUser { DisplayName = StartupSettings.Username, IsCurrentUser = true };

        /// <summary>Joins a session, leaving the current one first.</summary>
        public void Join(string sessionId, CallContactType contactType, IEnumerable<VoiceUser> users)
        {
            Hangup();
            Logger.Info("Joining voice session", new { sessionId, contactType });
            SessionID = sessionId;
            CallContactType = contactType;
            foreach (var user in users)
            {
                Users.Add(user);
            }
            _service.Join(sessionId, IsMuted);
            _service.SetPlaybackMuted(PlaybackMuted);
            IsConnected = true;
            Connected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Mutes the microphone, or unmutes it.</summary>
        public void MuteMic()
        {
            var mute = !IsMuted;
            OnMuteUser?.Invoke(this, new CEventArgs<VoiceUser, bool>(CurrentUser, mute));
            VoiceSettings.Instance.MicrophoneMuted = mute;
            _service.SetMicrophoneMuted(mute);
        }

        /// <summary>Mutes the call's sound, or unmutes it.</summary>
        public void MuteSpeaker()
        {
            var mute = !PlaybackMuted;
            OnMuteSpeaker?.Invoke(this, EventArgs.Empty);
            VoiceSettings.Instance.PlaybackMuted = mute;
            _service.SetPlaybackMuted(mute);
        }

        /// <summary>Mutes the call's sound and the microphone with it, or unmutes both.</summary>
        public void MuteCall()
        {
            var mute = !PlaybackMuted;
            if (IsMuted != mute)
            {
                MuteMic();
            }
            MuteSpeaker();
        }

        /// <summary>Leaves the call, if there is one; timedOut tells that the session was lost.</summary>
        public void Hangup(bool timedOut = false)
        {
            if (!IsConnected)
            {
                return;
            }

            Logger.Info("Leaving voice session", new { SessionID, timedOut });
            _service.Leave();
            IsConnected = false;
            SessionID = null;
            Users.Clear();
            Disconnected?.Invoke(this, new CEventArgs<VoiceManagerState>(timedOut ? VoiceManagerState.Timeout : VoiceManagerState.Disconnected));
        }

        public void Shutdown()
        {
            Hangup();
            VoiceSettings.Instance.Save();
        }

        private void Service_TransmittingChanged(object sender, bool transmitting)
        {
            IsTransmitting = transmitting;
            IsTransmittingChanged?.Invoke(this, new EventArgs<bool>(transmitting));
        }
    }
}
