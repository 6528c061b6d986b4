/*
 * Event data for a launch error: its error type and the product it concerns.
 */
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
  public class FuelLibraryLaunchErrorArgs : EventArgs
  {
    public FuelLibraryLaunchErrorType Type { get; set; }
    public string ProductIdContext { get; set; }
  }
}
