/*
 * Install failure kinds reported through the install error event: the first group follows the
 * core's own errors, the later members extend them, and the last is a Windows account check.
 * Values are implicit, so reordering members changes their numbers.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    /// <summary>
    /// Radium will translate all of Fuel's Install Errors to this and Fuel will put their own Strings in.
    /// </summary>
    public enum FuelLibraryInstallErrorType
    {
        Cancelled,
        UacDenial,
        UnknownElevationFailure,
        Failed,
        TokenRecoverableFailure,
        TokenUnrecoverableFailure,
        ConfigFileMissing,
        Busy,

        NotEntitled, // Attempt to install a game we dont own
        VersionManifestDownloadFailed, // could not get the game.

        // extension to vanilla Fuel errors
        DownloadFailure, // Failed an asset download
        PostInstallFailure,
        NotEnoughDiskSpace,

        UserIsNotAdmin, // windows
    }
}
