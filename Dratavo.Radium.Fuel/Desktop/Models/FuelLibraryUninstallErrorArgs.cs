/*
 * Carries the details of a failed uninstall, with its error type and the product ID it concerns.
 */
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public class FuelLibraryUninstallErrorArgs : EventArgs
    {
        public FuelLibraryUninstallErrorType Type { get; set; }
        public string ProductIdContext { get; set; }
    }
}
