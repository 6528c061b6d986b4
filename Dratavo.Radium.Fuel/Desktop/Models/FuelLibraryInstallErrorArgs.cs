/*
 * Event data for an install error: its error type and the product it concerns.
 */
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
  public class FuelLibraryInstallErrorArgs : EventArgs
  {
    public FuelLibraryInstallErrorType Type { get; set; }
    public string ProductIdContext { get; set; }
  }
}
