/*
 * Keeps the microphone and playback mute flags as settings that the shared settings base stores;
 * each setter passes the new value and its property's name to the base's SetField.
 */
using System.IO;
using Dratavo.Common.Base;
using Dratavo.Radium.Desktop;

namespace Dratavo.Radium.Settings
{
    /// <summary>The user's voice settings, kept across calls and runs (voice.xml in the data folder).</summary>
    public class VoiceSettings : BaseSettings<VoiceSettings>
    {
        private bool _microphoneMuted;
        private bool _playbackMuted;

        public bool MicrophoneMuted
        {
            get => _microphoneMuted;
            set => SetField(ref _microphoneMuted, value, nameof(MicrophoneMuted));
        }

        public bool PlaybackMuted
        {
            get => _playbackMuted;
            set => SetField(ref _playbackMuted, value, nameof(PlaybackMuted));
        }

        /// <summary>
        /// The file sits in the data folder named by StartupSettings, and the path is worked out
        /// again on each read.
        /// </summary>
        protected override string FilePath => Path.Combine(StartupSettings.DataDirectory, "voice.xml");
    }
}
