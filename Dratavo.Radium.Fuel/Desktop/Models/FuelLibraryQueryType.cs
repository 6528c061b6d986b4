/*
 * Questions put to the user about a product, answered through FuelLibraryQueryResponded.
 */
namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public enum FuelLibraryQueryType
    {
        ProductNotInstalled,
        ProductNeedsUpdate,
    }
}
