/*
 * Event data for a library message, with a header, text and message type; also marked as a desktop
 * adapter model.
 */
using Dratavo.Radium.Desktop.Framework;
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
  public class FuelLibraryMessageArgs : EventArgs, IDesktopAdapterModel
  {
    public string Header { get; set; }
    public string Message { get; set; }
    public FuelLibraryMessageType Type { get; set; }
  }
}
