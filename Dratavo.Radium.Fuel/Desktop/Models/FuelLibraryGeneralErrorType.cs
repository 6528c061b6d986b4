/*
 * Failures reported through the general error event rather than the install, uninstall or launch
 * error events.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public enum FuelLibraryGeneralErrorType
    {
        NetworkFailure,
        SyncFailure,
    }
}
