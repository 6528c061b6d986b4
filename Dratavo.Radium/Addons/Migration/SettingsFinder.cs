using System;
using System.IO;

namespace Dratavo.Radium.Addons.Migration
{
    /// <summary>Finds what the client's version 5 (the add-ons client) left on this machine.</summary>
    public static class SettingsFinder
    {
        /// <summary>The version 5 client's settings file, or null when it has none.</summary>
        public static string FindV5SettingsPath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DratavoClient", "Settings.xml");
            return File.Exists(path) ? path : null;
        }
    }
}
