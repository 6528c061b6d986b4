using System;
using System.Globalization;
using System.IO;

namespace Dratavo.Radium.Desktop
{
    /// <summary>What the client was started with.</summary>
    public static class StartupSettings
    {
        /// <summary>The language of the client's UI.</summary>
        public static string Locale { get; set; } = CultureInfo.CurrentUICulture.Name;

        /// <summary>The client's own data folder.</summary>
        public static string DataDirectory { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Twitch");
    }
}
