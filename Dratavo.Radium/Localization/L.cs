/*
 * Looks up each UI string by its property name in the Strings resources, for the culture named by
 * StartupSettings.Locale.
 */
using System.Globalization;
using System.Resources;
using Dratavo.Radium.Desktop;

namespace Dratavo.Radium.Localization
{
    /// <summary>The client's own UI strings, in the language of StartupSettings.Locale (Strings.resx).</summary>
    public static class L
    {
        private static readonly ResourceManager Resources = new ResourceManager("Dratavo.Radium.Localization.Strings", typeof(L).Assembly);

        /// <summary>
        /// Each property passes its own name as the key, so renaming one breaks its lookup.
        /// </summary>
        public static string Dratavo => Get(nameof(Dratavo));
        public static string TrayMenu_Open => Get(nameof(TrayMenu_Open));
        public static string TrayMenu_Exit => Get(nameof(TrayMenu_Exit));
        public static string Voice_ErrorTitle_Timeout => Get(nameof(Voice_ErrorTitle_Timeout));
        public static string Voice_Error_Timeout => Get(nameof(Voice_Error_Timeout));

        private static string Get(string name)
        {
            // The culture is looked up on every read, so a changed Locale applies at once.
            return Resources.GetString(name, CultureInfo.GetCultureInfo(StartupSettings.Locale));
        }
    }
}
