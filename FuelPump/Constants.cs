/*
 * Fixed places FuelPump uses.
 */
using System;
using System.IO;

namespace FuelPump
{
    public static class Constants
    {
        /// <summary>
        /// Fixed once per process, under the current user's local application data folder.
        /// </summary>
        public static readonly String LOG_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FuelPump", "Logs");
    }
}
