/*
 * Checks the values a game sends before they are passed on to the store.
 */
namespace FuelPump.Helpers
{
    public class ValidationHelper
    {
        public bool IsSkuValid(string sku)
        {
            return !string.IsNullOrWhiteSpace(sku);
        }
    }
}
