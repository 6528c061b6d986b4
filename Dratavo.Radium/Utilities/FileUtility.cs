using System;
using System.IO;
using System.Reflection;

namespace Dratavo.Radium.Utilities
{
    public static class FileUtility
    {
        /// <summary>The name the client's shortcuts had before it was renamed.</summary>
        private const string LegacyShortcutName = "Dratavo";

        /// <summary>
        /// Replaces the client's shortcuts under its former name, on the desktop and in the start
        /// menu, with shortcuts under its current name.
        /// </summary>
        public static void ReplaceDratavoShortcuts()
        {
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                var path = Environment.GetFolderPath(folder);
                var replaced = false;
                foreach (var extension in new[] { ".lnk", ".url" })
                {
                    var legacy = Path.Combine(path, LegacyShortcutName + extension);
                    if (File.Exists(legacy))
                    {
                        File.Delete(legacy);
                        replaced = true;
                    }
                }

                if (replaced)
                {
                    CreateShortcut(path, RadiumApp.ApplicationTitle);
                }
            }
        }

        /// <summary>Writes a shortcut to the client as a .url file, which needs no COM.</summary>
        private static void CreateShortcut(string folder, string name)
        {
            var exe = Assembly.GetEntryAssembly().Location;
            File.WriteAllLines(Path.Combine(folder, name + ".url"), new[]
            {
                "[InternetShortcut]",
                "URL=" + new Uri(exe).AbsoluteUri,
                "WorkingDirectory=" + Path.GetDirectoryName(exe),
                "IconFile=" + exe,
                "IconIndex=0"
            });
        }
    }
}
