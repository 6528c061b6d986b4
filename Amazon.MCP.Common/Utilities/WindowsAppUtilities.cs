using Microsoft.Win32;

namespace Amazon.MCP.Common.Utilities
{
    /// <summary>Looks up programs in the OS uninstall list.</summary>
    public static class WindowsAppUtilities
    {
        private const string UninstallRegistryLocation = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        /// <summary>The uninstall key whose display name is appName, or null.</summary>
        public static RegistryKey TryGetUninstallRegkeyContainingProductKey(string appName, bool writable)
        {
            using (var uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallRegistryLocation, writable))
            {
                if (uninstallKey == null)
                    return null;
                foreach (var name in uninstallKey.GetSubKeyNames())
                {
                    var appKey = uninstallKey.OpenSubKey(name, writable);
                    if (appKey?.GetValue("DisplayName") as string == appName)
                        return appKey;
                    appKey?.Close();
                }
            }
            return null;
        }

        /// <summary>The install folder of the program named appName, or null when it is not installed.</summary>
        public static string TryFindInstalledLocationForProduct(string appName)
        {
            using (var appKey = TryGetUninstallRegkeyContainingProductKey(appName, false))
                return appKey?.GetValue("InstallLocation") as string;
        }
    }
}
