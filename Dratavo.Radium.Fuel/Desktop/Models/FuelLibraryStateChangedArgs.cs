/*
 * Carries a library state change and a context string. It is set once through the constructor and
 * read-only to other code.
 */
using System;
using Dratavo.Radium.Desktop.Framework;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public class FuelLibraryStateChangedArgs : EventArgs, IDesktopAdapterModel
    {
        /// <summary>
        /// This Loading initializer is always replaced, because the only constructor assigns State.
        /// </summary>
        public FuelLibraryState State { get; private set; } = FuelLibraryState.Loading;
        public string Context { get; private set; }
        public FuelLibraryStateChangedArgs(FuelLibraryState state, string context)
        {
            State = state;
            Context = context;
        }
    }
}
