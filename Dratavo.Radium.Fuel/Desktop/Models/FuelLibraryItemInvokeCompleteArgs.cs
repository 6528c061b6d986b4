/*
 * Reports the result of an install, update or launch on one library item, with its timing and
 * whether it came from a shortcut.
 */
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public class FuelLibraryItemInvokeCompleteArgs : EventArgs
    {
        public string ProductID { get; set; }
        public bool Success { get; set; }
        public long TimeToInvokeMS { get; set; }
        public FuelLibraryInvokeType InvokeType { get; set; }
        public bool InvokeLaunchedApp { get; set; }
        public bool FromShortcut { get; set; }
    }
}
