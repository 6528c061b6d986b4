/*
 * What invoking a product will do; None when the library does not know the product.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public enum FuelLibraryInvokeType
    {
        None,
        Install,
        Update, // patching, no original version installed
        Launch
    }
}
