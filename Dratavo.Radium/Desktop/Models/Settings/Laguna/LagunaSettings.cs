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
    }
}
