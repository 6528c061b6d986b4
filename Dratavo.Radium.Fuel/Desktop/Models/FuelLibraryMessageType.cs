/*
 * Severity levels for library messages passed to the interface.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public enum FuelLibraryMessageType
    {
        Info,
        Warning,
        Error,
    }
}
