using System;
using System.IO;

namespace Dratavo.Radium.Utilities
{
    public static class Utility
    {
        /// <summary>When the client became usable: the user signed in and the plug-ins were loaded.</summary>
        public static DateTime DateInteractive { get; set; }

        /// <summary>The start-up file of the client before it was renamed is still in its data folder.</summary>
        public static bool HasLegacyStartupFile()
        {
            return File.Exists(Path.Combine(RadiumApp.DataPath, "DratavoClientStartup.ccip"));
        }
    }
}
