/*
 * What is blocking a product; None with no product is sent after every initialize snapshot.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public enum FuelLibraryBlockingActivityType
    {
        None,
        Updating,
        Installing,
    }
}
