namespace Dratavo.Radium.Desktop
{
    public static partial class Laguna
    {
        /// <summary>
        /// Whether the client may look into the user's games (their folders, logs and settings); the
        /// front end turns it off when the user asks to be guarded.
        /// </summary>
        public static bool IsSystemScanningAllowed { get; set; } = true;
    }
}
