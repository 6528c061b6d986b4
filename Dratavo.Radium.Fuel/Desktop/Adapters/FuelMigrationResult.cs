/*
 * Immutable migration outcomes: FuelMigrationResult pairs a status with an ErrorCode value that
 * defaults to NoError, while FuelMigrationCompleteArgs, raised through the adapter's
 * MigrationComplete event, pairs a status with an optional string code.
 */
using Dratavo.Radium.Desktop.Framework;
using Dratavo.Radium.Desktop.Models.Settings.Laguna;
using System;

namespace Dratavo.Radium.Fuel.Desktop.Adapters
{
    public class FuelMigrationResult : IDesktopAdapterModel
    {
        public FuelMigrationStatus Status { get; }

        public ErrorCode Error { get; }

        public FuelMigrationResult(FuelMigrationStatus status, ErrorCode error = ErrorCode.NoError)
        {
            Status = status;
            Error = error;
        }
    }

    public class FuelMigrationCompleteArgs : EventArgs, IDesktopAdapterModel
    {
        public FuelMigrationStatus Result { get; }
        /// <summary>
        /// A string rather than the ErrorCode enum, and null when no code was given.
        /// </summary>
        public string ErrorCode { get; }

        public FuelMigrationCompleteArgs(FuelMigrationStatus result, string errorCode = null)
        {
            Result = result;
            ErrorCode = errorCode;
        }
    }
}
