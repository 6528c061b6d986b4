/*
 * Carries the snapshot the interface receives each time the adapter raises FuelInitialize: the
 * game list, library state and its context text, any core startup error message, and the migration
 * status held by the adapter.
 */
using System;
using Dratavo.Radium.Desktop.Framework;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public class FuelInitializeEventArgs : EventArgs, IDesktopAdapterModel
    {
        public FuelGameInfo[] Games { get; set; }
        public FuelLibraryState State { get; set; }
        public string Context { get; set; }
        public bool HasRequiredDependencies { get; set; }
        public bool OsSupportsDotNet45 { get; set; }
        /// <summary>
        /// Holds only the message text of the listener's startup failure; null when no listener is
        /// set or it reported none.
        /// </summary>
        public string FuelCoreInitializationError { get; set; }

        /// <summary>
        /// Describes the current facts of the migration effort.
        /// Not an on-going status, but an indication of what is
        /// current. It can be verified on migration, but no active
        /// listening is required.
        /// </summary>
        public FuelMigrationStatus MigrationStatus { get; set; }
    }
}
