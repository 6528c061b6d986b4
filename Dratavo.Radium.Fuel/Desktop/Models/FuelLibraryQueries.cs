/*
 * Event data for a library query of a given type about one product, and for the matching response
 * that carries a yes-or-no answer.
 */
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
  public class FuelLibraryQueryArgs : EventArgs
  {
    public FuelLibraryQueryType Type { get; set; }

    public string ProdIdContext { get; set; }
  }

  public class FuelLibraryQueryResponseArgs : EventArgs
  {
    public FuelLibraryQueryType Type { get; set; }
    public string ProdIdContext { get; set; }
    public bool QueryResponseAffirmative { get; set; }
  }
}
