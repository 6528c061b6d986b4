/*
 * Migration error kinds; NoError, with value zero, is the sole member and the default.
 */
namespace Dratavo.Radium.Fuel.Desktop.Adapters
{
    /// <summary>
    /// Defines the kinds of errors our Migrations can throw
    /// off to the UI for resolution.
    /// </summary>
    public enum ErrorCode
    {
        NoError = 0,
    }
}
