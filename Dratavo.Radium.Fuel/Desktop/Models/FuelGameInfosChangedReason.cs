/*
 * Reasons the game list changed; a library refresh is the only one defined.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public enum FuelGameInfosChangedReason
    {
        LibraryRefreshed,
    }
}
