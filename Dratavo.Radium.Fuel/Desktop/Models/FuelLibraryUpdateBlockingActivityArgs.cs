/*
 * Carries the product ID and the kind of activity that is blocking a library update.
 */
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public class FuelLibraryUpdateBlockingActivityArgs : EventArgs
    {
        public string ProductId { get; set; }
        public FuelLibraryBlockingActivityType Type { get; set; }
    }
}
