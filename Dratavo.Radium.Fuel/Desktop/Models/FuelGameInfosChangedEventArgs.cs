/*
 * Describes one batch change to the game list: the reason, the entries added, the entries modified
 * and the IDs removed.
 */
using Dratavo.Radium.Desktop.Framework;
using System;

namespace Dratavo.Radium.Fuel.Desktop.Models
{
    public class FuelGameInfosChangedEventArgs : EventArgs, IDesktopAdapterModel
    {
        public FuelGameInfosChangedReason Reason { get; private set; }
        public FuelGameInfo[] AddedInfos { get; private set; }
        public FuelGameInfo[] ModifiedInfos { get; private set; }
        public string[] RemovedIds { get; private set; }

        /// <summary>
        /// The arrays are stored as passed, with no null check, so handlers share the caller's
        /// arrays.
        /// </summary>
        public FuelGameInfosChangedEventArgs(FuelGameInfosChangedReason reason, FuelGameInfo[] addedInfos, FuelGameInfo[] modifiedInfos, string[] removedIds)
        {
            Reason = reason;
            AddedInfos = addedInfos;
            ModifiedInfos = modifiedInfos;
            RemovedIds = removedIds;
        }
    }
}
