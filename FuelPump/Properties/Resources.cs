/*
 * Texts FuelPump shows in the overlay.
 */
namespace FuelPump.Properties
{
    /// <summary>
    /// Expression-bodied, so each read returns the same English text and no culture is consulted.
    /// </summary>
    internal static class Resources
    {
        internal static string ErrorMessage => "The store page could not be loaded. Please try again later";

        internal static string NetworkTimeoutErrorMessage => "The store did not answer in time. Check your network connection and try again.";
    }
}
