/*
 * Holds one FuelAdapter, reached through the singleton Instance as Laguna.Fuel. Initialize
 * registers that same object with the desktop Laguna as its IFuelAdapter.
 */
using Dratavo.Common.Base;
using Dratavo.Radium.Fuel.Desktop.Adapters;

namespace Dratavo.Radium.Fuel.Desktop
{
  public class Laguna : BaseSingleton<Laguna>
  {
    private readonly FuelAdapter _fuelAdapter = new FuelAdapter();

    public static FuelAdapter Fuel { get { return Instance._fuelAdapter; } }

    public static void Initialize()
    {
        Dratavo.Radium.Desktop.Laguna.AddExternalAdapter<FuelAdapter, IFuelAdapter>(Instance._fuelAdapter);
    }
  }
}
