/*
 * Provides the one log category shared by the Fuel classes.
 */
using Dratavo.Logging;

namespace Dratavo.Radium.Fuel.Utilities
{
  public static class FuelUtility
  {
    public static LogCategory Logger = new LogCategory("FuelPlugin");
  }
}
