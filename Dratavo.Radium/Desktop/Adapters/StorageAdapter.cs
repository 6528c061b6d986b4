using System.Reflection;
using Microsoft.Win32;

namespace Dratavo.Radium.Desktop.Adapters
{
    public static class StorageAdapter
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Makes the client start with Windows (minimized, through /startup) or not, by its entry in
        /// the user's Run key.
        /// </summary>
        public static void EnsureOpenOnStartupShortcut(bool openOnStartup)
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (openOnStartup)
                {
                    run.SetValue(RadiumApp.ApplicationTitle, "\"" + Assembly.GetEntryAssembly().Location + "\" /startup");
                }
                else if (run.GetValue(RadiumApp.ApplicationTitle) != null)
                {
                    run.DeleteValue(RadiumApp.ApplicationTitle);
                }
            }
        }
    }
}
