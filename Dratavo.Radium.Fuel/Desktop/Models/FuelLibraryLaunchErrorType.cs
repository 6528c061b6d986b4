/*
 * Launch failure kinds reported through the launch error event, with the display text supplied
 * elsewhere. Values are implicit, so reordering members changes their numbers.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    /// <summary>
    /// Radium will translate all of Fuel's Launch Errors to one of these types. Fuel and Game will need to provide their own strings.
    /// </summary>
    public enum FuelLibraryLaunchErrorType
    {
        Cancelled,
        NotEntitled, // typically being more specific for this error type breaks how game error handles focus
        NotInstalledOrUpToDate,
        VersionManifestDownloadFailed,
        InvalidConfigFile,
        ProcessLaunchFailure,
        AlreadyRunning,

        UnknownFailure,
    }
}
