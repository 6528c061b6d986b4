namespace Dratavo.Radium.Desktop.Models.Settings.Laguna
{
    /// <summary>How far moving to the new game library has come.</summary>
    public enum FuelMigrationStatus
    {
        None,
        Provisional,
        Succeeded,
        Failed_Generic,
        Failed_ClosedBetaLauncher,
        Failed_StopTimeout,
        Failed_Timeout,
        Failed_DeniedLauncherElevation,
        Failed_Unknown
    }

    /// <summary>The front end's settings.</summary>
    public class LagunaSettings
    {
        public FuelMigrationStatus? FuelMigrationStatus { get; set; }

        /// <summary>The user's settings, as the front end's settings page sets them.</summary>
        public LagunaUserSettings Settings { get; set; }
    }

    public class LagunaUserSettings
    {
        public LagunaGeneralSettings General { get; set; }
        public LagunaVoiceSettings Voice { get; set; }
    }

    public class LagunaGeneralSettings
    {
        /// <summary>The client starts when the user signs in to Windows.</summary>
        public bool OpenOnStartup { get; set; }
    }

    public class LagunaVoiceSettings
    {
        public SessionControlsWindowSettings SessionControlsWindow { get; set; }
    }

    /// <summary>The small call window shown while the client is in the background.</summary>
    public class SessionControlsWindowSettings
    {
        public bool Enabled { get; set; }
        public double? PositionX { get; set; }
        public double? PositionY { get; set; }
    }
}
