/*
 * Reasons an uninstall can fail, reported through the uninstall error event.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public enum FuelLibraryUninstallErrorType
    {
        NotInstalled,
        Unsuccessful,
        Exception,
    }
}
