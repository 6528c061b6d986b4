/*
 * Library lifecycle states; while in Init, the adapter drops product invoke requests.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public enum FuelLibraryState
    {
        Init,
        Idle,
        Loading,
    }
}
