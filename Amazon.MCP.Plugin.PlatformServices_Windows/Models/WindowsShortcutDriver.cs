/*
 * Writes a shortcut file named after the given name into a folder, creating the folder first, and
 * returns the file's path.
 */
using System.IO;
using System.Linq;
using Amazon.MCP.Common.Contracts;

namespace Amazon.MCP.Plugin.PlatformServices_Windows.Models
{
    /// <summary>
    /// Writes shortcuts as .url files, which Windows opens like links and which need no COM.
    /// </summary>
    public class WindowsShortcutDriver : IShortcutDriver
    {
        public string CreateShortcut(string folder, string name, string target, string workingDirectory, string iconLocation)
        {
            // Illegal characters become underscores rather than being dropped, so "a:b" gives
            // "a_b.url".
            var fileName = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName + ".url");
            File.WriteAllLines(path, new[]
            {
                "[InternetShortcut]",
                "URL=" + new System.Uri(target).AbsoluteUri,
                "WorkingDirectory=" + workingDirectory,
                "IconFile=" + iconLocation,
                "IconIndex=0"
            });
            return path;
        }
    }
}
