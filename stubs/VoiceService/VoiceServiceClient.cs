/*
 * Stand-in for the voice service (the voice servers and the audio engine the desktop client joins
 * calls through), which is not rebuilt. It joins any session at once and carries no audio: the
 * microphone counts as transmitting whenever it is open in a session, and nothing times out.
 */
using System;

namespace Dratavo.VoiceService
{
    public class VoiceServiceClient
    {
        private bool _inSession;
        private bool _microphoneMuted;

        /// <summary>Whether the microphone is sending voice.</summary>
        public event EventHandler<bool> TransmittingChanged;

        /// <summary>The service lost the session.</summary>
        public event EventHandler TimedOut;

        public void Join(string sessionId, bool microphoneMuted)
        {
            _inSession = true;
            _microphoneMuted = microphoneMuted;
            if (!microphoneMuted)
                TransmittingChanged?.Invoke(this, true);
        }

        public void Leave()
        {
            if (_inSession && !_microphoneMuted)
                TransmittingChanged?.Invoke(this, false);
            _inSession = false;
        }

        public void SetMicrophoneMuted(bool muted)
        {
            var changed = _microphoneMuted != muted;
            _microphoneMuted = muted;
            if (_inSession && changed)
                TransmittingChanged?.Invoke(this, !muted);
        }

        public void SetPlaybackMuted(bool muted)
        {
        }
    }
}
