/*
 * Event data for a general library error, identified only by its error type.
 */
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
  public class FuelLibraryGeneralErrorArgs : EventArgs
  {
    public FuelLibraryGeneralErrorType Type { get; set; }
  }
}
