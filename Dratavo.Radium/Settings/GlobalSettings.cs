/*
 * The client's own settings (settings.xml in the data folder).
 */
using System;
using System.IO;
using Dratavo.Common.Base;
using Dratavo.Radium.Desktop;
using Dratavo.UpdaterCore;

namespace Dratavo.Radium.Settings
{
    /// <summary>The corner of the screen where toasts appear.</summary>
    public enum ToastPosition
    {
        BottomRight,
        TopRight,
        BottomLeft,
        TopLeft
    }

    public class GlobalSettings : BaseSettings<GlobalSettings>
    {
        private bool _reduceFramerate;
        private bool _processHighPriority;
        private bool _softwareModeRendering;
        private bool _isFirstRun = true;
        private ToastPosition _toastPosition;
        private ReleaseTypes _releaseType;

        public event EventHandler ToastPositionChanged;

        /// <summary>Animations run at 15 frames a second.</summary>
        public bool ReduceFramerate
        {
            get => _reduceFramerate;
            set => SetField(ref _reduceFramerate, value, nameof(ReduceFramerate));
        }

        public bool ProcessHighPriority
        {
            get => _processHighPriority;
            set => SetField(ref _processHighPriority, value, nameof(ProcessHighPriority));
        }

        /// <summary>The UI is drawn without the graphics card.</summary>
        public bool SoftwareModeRendering
        {
            get => _softwareModeRendering;
            set => SetField(ref _softwareModeRendering, value, nameof(SoftwareModeRendering));
        }

        /// <summary>True until the client has once shut down in order.</summary>
        public bool IsFirstRun
        {
            get => _isFirstRun;
            set => SetField(ref _isFirstRun, value, nameof(IsFirstRun));
        }

        public ToastPosition ToastPosition
        {
            get => _toastPosition;
            set
            {
                if (SetField(ref _toastPosition, value, nameof(ToastPosition)))
                    ToastPositionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The branch of builds the client updates to.</summary>
        public ReleaseTypes ReleaseType
        {
            get => _releaseType;
            set => SetField(ref _releaseType, value, nameof(ReleaseType));
        }

        protected override string FilePath => Path.Combine(StartupSettings.DataDirectory, "settings.xml");
    }
}
